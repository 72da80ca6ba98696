using Common;

namespace MelraFen
{
	internal class HASFacilities : HASExportable
	{
		private HasEntity facilityEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			facilityEntity.zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			facilityEntity.strEntityType = "Institute";
			facilityEntity.strNameLast = getTextForTag(doc, "NAME");
			facilityEntity.strAddress1 = getTextForTag(doc, "ADDRESS");
			facilityEntity.strAddress2 = getTextForTag(doc, "ADDRESS2");
			facilityEntity.strCity = getTextForTag(doc, "CITY");
			facilityEntity.strStateCode = getTextForTag(doc, "STATE");
			facilityEntity.strZipCode = getTextForTag(doc, "ZIP_CODE");
			facilityEntity.strEmailAddr = getTextForTag(doc, "EMAIL");
			facilityEntity.strEntityCode = getTextForTag(doc, "FACILITY_CODE");
			facilityEntity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
			facilityEntity.strIsActive = getTextForTag(doc, "STATUS");
			facilityEntity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
			facilityEntity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
			strHASCodeName = facilityEntity.strNameLast;
		}

		public override bool export()
		{
			exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><FACILITIES></FACILITIES></HHSOS>");
			exportDoc.SelectSingleNode("/HHSOS/FACILITIES").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
			facilityEntity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
			bool exported = facilityEntity.Export();
			strMessage = facilityEntity.strMessage;
			if (!exported)
			{
				export(true);
				return exported;
			}
			export(false, true);
			return exported;
		}

		public override void validate()
		{
			facilityEntity.Validate();
		}
	}
}

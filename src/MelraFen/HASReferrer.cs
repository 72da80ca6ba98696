using Common;

namespace MelraFen
{
	internal class HASReferrer : HASExportable
	{
		private HasEntity referrerEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			referrerEntity.zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			referrerEntity.strEntityType = "Referral";
			referrerEntity.strNameFirst = getTextForTag(doc, "FIRST_NAME");
			referrerEntity.strNameLast = getTextForTag(doc, "LAST_NAME");
			referrerEntity.strNameSuffix = getTextForTag(doc, "TITLE");
			referrerEntity.strAddress1 = getTextForTag(doc, "ADDRESS");
			referrerEntity.strAddress2 = getTextForTag(doc, "ADDRESS2");
			referrerEntity.strCity = getTextForTag(doc, "CITY");
			referrerEntity.strStateCode = getTextForTag(doc, "STATE");
			referrerEntity.strZipCode = getTextForTag(doc, "ZIP_CODE");
			referrerEntity.strEmailAddr = getTextForTag(doc, "EMAIL");
			referrerEntity.strEntityCode = getTextForTag(doc, "REFERRER_CODE");
			referrerEntity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
			referrerEntity.strIsActive = getTextForTag(doc, "STATUS");
			referrerEntity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
			referrerEntity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
			strHASCodeName = $"{referrerEntity.strNameLast}, {referrerEntity.strNameFirst}";
		}

		public override bool export()
		{
			exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><REFERRERS></REFERRERS></HHSOS>");
			exportDoc.SelectSingleNode("/HHSOS/REFERRERS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
			referrerEntity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
			bool exported = referrerEntity.Export();
			strMessage = referrerEntity.strMessage;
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
			referrerEntity.Validate();
		}
	}
}

using Common;
using System;

namespace MelraFen
{
	internal class HASPhysicians : HASExportable
	{
		private HasEntity physicianEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			physicianEntity.zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			physicianEntity.strEntityType = "Doctor";
			physicianEntity.strNameFirst = getTextForTag(doc, "FIRST_NAME");
			physicianEntity.strNameLast = getTextForTag(doc, "LAST_NAME");
			physicianEntity.strNameSuffix = getTextForTag(doc, "TITLE");
			physicianEntity.strAddress1 = getTextForTag(doc, "ADDRESS");
			physicianEntity.strAddress2 = getTextForTag(doc, "ADDRESS2");
			physicianEntity.strCity = getTextForTag(doc, "CITY");
			physicianEntity.strStateCode = getTextForTag(doc, "STATE");
			physicianEntity.strZipCode = getTextForTag(doc, "ZIP_CODE");
			physicianEntity.strEmailAddr = getTextForTag(doc, "EMAIL");
			physicianEntity.strEntityCode = getTextForTag(doc, "PHYSICIAN_CODE");
			physicianEntity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
			string specialty = getTextForTag(doc, "SPECIALTY");
			if (specialty != "")
			{
				physicianEntity.strSpecialty = new Common_V2.Specialties().description(specialty);
			}
			physicianEntity.strIsActive = getTextForTag(doc, "STATUS");
			if (physicianEntity.strIsActive == "I")
			{
				physicianEntity.strTerminateDate = DateTime.Now.ToString();
			}
			physicianEntity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
			physicianEntity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
			strHASCodeName = $"{physicianEntity.strNameLast}, {physicianEntity.strNameFirst}";
		}

		public override bool export()
		{
			exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><PHYSICIANS></PHYSICIANS></HHSOS>");
			exportDoc.SelectSingleNode("/HHSOS/PHYSICIANS").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
			physicianEntity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
			bool exported = physicianEntity.Export();
			strMessage = physicianEntity.strMessage;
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
			physicianEntity.Validate();
		}
	}
}

using Common;

namespace MelraFen
{
	internal class HASInsurance : HASExportable
	{
		private HasEntity insuranceEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			insuranceEntity.zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			insuranceEntity.strEntityType = "Insurance";
			insuranceEntity.strNameLast = getTextForTag(doc, "NAME");
			insuranceEntity.strAddress1 = getTextForTag(doc, "ADDRESS");
			insuranceEntity.strAddress2 = getTextForTag(doc, "ADDRESS2");
			insuranceEntity.strCity = getTextForTag(doc, "CITY");
			insuranceEntity.strStateCode = getTextForTag(doc, "STATE");
			insuranceEntity.strZipCode = getTextForTag(doc, "ZIP_CODE");
			insuranceEntity.strEmailAddr = getTextForTag(doc, "EMAIL");
			insuranceEntity.strEntityCode = getTextForTag(doc, "INSURANCE_CODE");
			insuranceEntity.Foreign_Id = getIntForTag(doc, "HHSOS_ID");
			insuranceEntity.strIsActive = getTextForTag(doc, "STATUS");
			insuranceEntity.strAuthReq = getTextForTag(doc, "AUTH_REQUIRED");
			insuranceEntity.strEvvPayerId = getTextForTag(doc, "EVV_PAYER_ID");
			insuranceEntity.strEvvPlanId = getTextForTag(doc, "EVV_PLAN_ID");
			if (getTextForTag(doc, "IS_AGGREGATOR").ToLower() == "true")
			{
				insuranceEntity.strIsAggregator = "Y";
			}
			insuranceEntity.phones.Add("B", getTextForTag(doc, "PHONE_NUM"));
			insuranceEntity.phones.Add("F", getTextForTag(doc, "FAX_NUM"));
			strHASCodeName = insuranceEntity.strNameLast;
		}

		public override bool export()
		{
			exportDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><HHSOS><INSURANCES></INSURANCES></HHSOS>");
			exportDoc.SelectSingleNode("/HHSOS/INSURANCES").AppendChild(exportDoc.ImportNode(doc.DocumentElement, true));
			insuranceEntity.strIfacePath = zenvoriaSystem.getSystemValue("sClinicalFolder");
			bool exported = insuranceEntity.Export();
			strMessage = insuranceEntity.strMessage;
			if (!exported)
			{
				export(true);
				return exported;
			}
			HasInsMaster insMaster = new HasInsMaster(zenvoriaSystem.sqlDbConnection);
			insMaster.Update(insuranceEntity);
			export(false, true);
			return exported;
		}

		public override void validate()
		{
			insuranceEntity.Validate();
		}
	}
}

/*
 * Reads an insurance record into an Insurance entity keyed by INSURANCE_CODE and saves it through
 * exportEntity. It then updates the insurance master from the same entity and records the outcome.
 */
using Common;

namespace MelraFen
{
	internal class HASInsurance : HASExportable
	{
		private HasEntity insuranceEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			parseEntity(insuranceEntity, "Insurance", "INSURANCE_CODE");
			insuranceEntity.strNameLast = getTextForTag(doc, "NAME");
			insuranceEntity.strAuthReq = getTextForTag(doc, "AUTH_REQUIRED");
			insuranceEntity.strEvvPayerId = getTextForTag(doc, "EVV_PAYER_ID");
			insuranceEntity.strEvvPlanId = getTextForTag(doc, "EVV_PLAN_ID");
			// Any casing of true sets Y; any other text leaves strIsAggregator as the entity
			// already had it.
			if (getTextForTag(doc, "IS_AGGREGATOR").ToLower() == "true")
			{
				insuranceEntity.strIsAggregator = "Y";
			}
			strHASCodeName = insuranceEntity.strNameLast;
		}

		public override bool export()
		{
			bool exported = exportEntity(insuranceEntity, "INSURANCES");
			// The master update runs only after the entity saved; the outcome recorded below
			// depends only on that save.
			if (exported)
			{
				new HasInsMaster(zenvoriaSystem.sqlDbConnection).Update(insuranceEntity);
			}
			export(!exported, exported);
			return exported;
		}

		public override void validate()
		{
			insuranceEntity.Validate();
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogEntity(path, msg);
		}
	}
}

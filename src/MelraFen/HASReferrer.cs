/*
 * Reads a referrer record into a Referral entity keyed by REFERRER_CODE, with first and last name
 * and TITLE as suffix. It saves the entity through exportEntity and records the outcome, keeping
 * the XML only on success; the record is labelled Last, First.
 */
using Common;

namespace MelraFen
{
	internal class HASReferrer : HASExportable
	{
		private HasEntity referrerEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			parseEntity(referrerEntity, "Referral", "REFERRER_CODE");
			referrerEntity.strNameFirst = getTextForTag(doc, "FIRST_NAME");
			referrerEntity.strNameLast = getTextForTag(doc, "LAST_NAME");
			referrerEntity.strNameSuffix = getTextForTag(doc, "TITLE");
			strHASCodeName = $"{referrerEntity.strNameLast}, {referrerEntity.strNameFirst}";
		}

		public override bool export()
		{
			bool exported = exportEntity(referrerEntity, "REFERRERS");
			export(!exported, exported);
			return exported;
		}

		public override void validate()
		{
			referrerEntity.Validate();
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogEntity(path, msg);
		}
	}
}

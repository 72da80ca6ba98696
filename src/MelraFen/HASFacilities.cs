/*
 * Loads a facility record's XML into an Institute entity keyed by FACILITY_CODE, with NAME as its
 * last name and as the record's label. It then inserts or updates the entity through exportEntity
 * and records the outcome, keeping the XML only on success.
 */
using Common;

namespace MelraFen
{
	internal class HASFacilities : HASExportable
	{
		private HasEntity facilityEntity = new HasEntity();

		public override void parseXml(string xml, Common.ZENVORIASystem zenvoriaSys)
		{
			zenvoriaSystem = zenvoriaSys;
			doc.LoadXml(xml);
			parseEntity(facilityEntity, "Institute", "FACILITY_CODE");
			facilityEntity.strNameLast = getTextForTag(doc, "NAME");
			strHASCodeName = facilityEntity.strNameLast;
		}

		public override bool export()
		{
			bool exported = exportEntity(facilityEntity, "FACILITIES");
			export(!exported, exported);
			return exported;
		}

		public override void validate()
		{
			facilityEntity.Validate();
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogEntity(path, msg);
		}
	}
}

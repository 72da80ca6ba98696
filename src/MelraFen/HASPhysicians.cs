/*
 * Reads a physician record into a Doctor entity keyed by PHYSICIAN_CODE, with first and last name,
 * TITLE as suffix and a specialty description. It then saves the entity through exportEntity and
 * records the outcome, keeping the XML only on success.
 */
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
			doc.LoadXml(xml);
			parseEntity(physicianEntity, "Doctor", "PHYSICIAN_CODE");
			physicianEntity.strNameFirst = getTextForTag(doc, "FIRST_NAME");
			physicianEntity.strNameLast = getTextForTag(doc, "LAST_NAME");
			physicianEntity.strNameSuffix = getTextForTag(doc, "TITLE");
			string specialty = getTextForTag(doc, "SPECIALTY");
			if (specialty != "")
			{
				// A SPECIALTY code is replaced by its description; an empty one leaves
				// strSpecialty unset.
				physicianEntity.strSpecialty = new Common_V2.Specialties().description(specialty);
			}
			if (physicianEntity.strIsActive == "I")
			{
				// An inactive (I) physician gets the current time as terminate date, written in
				// the current culture's default format.
				physicianEntity.strTerminateDate = DateTime.Now.ToString();
			}
			strHASCodeName = $"{physicianEntity.strNameLast}, {physicianEntity.strNameFirst}";
		}

		public override bool export()
		{
			bool exported = exportEntity(physicianEntity, "PHYSICIANS");
			export(!exported, exported);
			return exported;
		}

		public override void validate()
		{
			physicianEntity.Validate();
		}

		protected override void logRecord(Utilities log, string path, string msg)
		{
			log.LogEntity(path, msg);
		}
	}
}

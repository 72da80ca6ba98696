/*
 * Lists the record types the sync loop handles and maps each type name to a new Exportable that
 * parses, validates and exports one record of that kind. RECORDTYPES drives both the upper-cased
 * tag names loadData searches for and the acknowledgement sections, whose indexes acknowledge
 * hard-codes.
 */
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace MelraFen
{
    public static class CONFIG
    {        
		/// <summary>
		/// Order matters: acknowledge builds one section per entry and addresses them by position,
		/// so patients is index 0 and orders is index 12. Inserting or reordering entries shifts
		/// those indexes. Names are case-sensitive keys for getNewExportable.
		/// </summary>
		public static string[] RECORDTYPES = new string[] { "patients", "users", "physicians", "referrers", "insurances", "diagnoses", "assessments", "authorizations", "notes", "Facilities", "locationofcare", "levelofcare", "orders" };

        /// <summary>
        /// This is a factory to generate exportable objects. Update this as add objects added to HHWeb.
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        public static Exportable getNewExportable(string recordType)
        {
            switch (recordType)
            {
                case "diagnoses":
                    return new Diagnosis();

                case "orders":
                    return new Orders();

                case "levelofcare":
                    return new LevelOfCare();
                
                case "locationofcare":
                    return new LocationOfCare();

                case "assessments":
                    return new HASAssessment();

                case "poc_data":
                    return new HASPOC();

                case "notes":
                    return new VisitNotes();

				case "patients":
                    return new HASProfile();

                case "physicians":
                    return new HASPhysicians();

                case "referrers":
                    return new HASReferrer();

                case "users":
                    return new HASCaregivers();

                case "insurances":
                    return new HASInsurance();

                case "authorizations":
                    return new HASAuths();

                case "Facilities":
                    return new HASFacilities();

                // Unknown or differently cased names, such as "facilities", yield null.
                default:
                    return null;
            }
        }
    }
}

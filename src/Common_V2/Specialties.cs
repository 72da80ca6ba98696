/*
 * Maps two-character physician specialty codes to display names. The dictionary is filled once per
 * instance in the constructor, and description turns a code into its name or returns a fixed
 * placeholder for anything not in the table.
 */
using System.Collections.Generic;
namespace Common_V2
{
    public class Specialties
    {
        /// <summary>
        /// Keyed by the exact code. The default string comparer is ordinal and case-sensitive, so
        /// lower-case codes are not found.
        /// </summary>
        private Dictionary<string, string> specialties = new Dictionary<string, string>();

        /// <summary>
        /// Each key added here must be distinct, because Dictionary.Add throws on a repeated key
        /// and the object could not then be constructed.
        /// </summary>
        public Specialties()
        {
            specialties.Add("CD", "Cardiologist");
            specialties.Add("DE", "Dentist");
            specialties.Add("DM", "Dermatologist");
            specialties.Add("EC", "Endocrinologist");
            specialties.Add("FP", "Family Practice");
            specialties.Add("GG", "Gastroenterologist");
            specialties.Add("GE", "Gerontologist");
            specialties.Add("HM", "Hematologist");
            specialties.Add("IN", "Internal Medicine");
            specialties.Add("MD", "Medical Director");
            specialties.Add("NU", "Neurologist");
            specialties.Add("ON", "Oncologist");
            specialties.Add("OM", "Ophthalmologist");
            specialties.Add("PO", "Podiatrist");
            specialties.Add("PY", "Psychiatrist");
            specialties.Add("PU", "Pulmonologist");
            specialties.Add("RH", "Rheumatologist");
            specialties.Add("UR", "Urologist");
            specialties.Add("$A", "Attending -Hospice");
            specialties.Add("OT", "Certifying Occupational Therapy");
            specialties.Add("PT", "Certifying Physical Therapy");
            specialties.Add("HH", "Certifying Physician - Home Health");
            specialties.Add("HP", "Certifying Physician -Hospice");
            specialties.Add("ST", "Certifying Speech Therapy");
            specialties.Add("DT", "HH Alternate Physician");
            specialties.Add("$H", "Hospice Medical Director/ Physician");
            specialties.Add("AP", "LTC Alternate Physician");
            specialties.Add("MS", "Medical Student");
            specialties.Add("NP", "Nurse Practitioner");
            specialties.Add("SG", "Operating Physician");
            specialties.Add("OP", "Optometrist");
            specialties.Add("OR", "Orthopedic");
            specialties.Add("PA", "Physician Assistant");
            specialties.Add("$P", "Primary -Homecare");
            specialties.Add("PP", "Primary Physician");
            specialties.Add("PS", "Psychologist");
            specialties.Add("$R", "Referring -Homecare");
            specialties.Add("RF", "Referring Physician");
        }

        /// <summary>
        /// Callers always get a non-empty string back, either the specialty name or the placeholder
        /// text.
        /// </summary>
        public string description(string code)
        {
            string desc = string.Empty;
            specialties.TryGetValue(code, out desc);
            // This tests the looked-up value rather than the TryGetValue result, so an absent code
            // gives "Invalid Code", and so would an entry whose name was empty.
            if (string.IsNullOrEmpty(desc))
            {
                desc = "Invalid Code";
            }
            return desc;
        }
    }
    
}

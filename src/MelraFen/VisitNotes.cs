/*
 * Passes a visit-note record to one of two handlers chosen while parsing: DirectCare when the XML
 * has any MODALITY element, and HASNote otherwise. validate and export forward to whichever
 * handler exists, and export copies that handler's message when it fails. parseXml must run first,
 * because the other methods assume a handler was created.
 */
using Common;

namespace MelraFen
{
    class VisitNotes : HASExportable
    {
        private HASNote hasNote;
        private DirectCare hasDCNote;

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            doc.LoadXml(xml);

            if (doc.GetElementsByTagName("MODALITY").Count > 0)
            {
                hasDCNote = new DirectCare(this);
                hasDCNote.parseXml();
                return;
            }

            hasNote = new HASNote(this);
            hasNote.parseXml();
            return;
        }

        public override void validate()
        {
            if (hasNote != null)
            {
                hasNote.validate();
                return;
            }

            // A null hasNote means parseXml created the DirectCare handler instead.
            hasDCNote.validate();
        }

        public override bool export()
        {
            bool retVal= false;
            if (hasNote != null)
            {
                retVal = hasNote.export();
                if (!retVal)
                {
                    strMessage = hasNote.strMessage;
                }
                return retVal;
            }

            retVal = hasDCNote.export();
            if (!retVal)
            {
                strMessage = hasDCNote.strMessage;
            }
            return retVal;
        }
    }
}

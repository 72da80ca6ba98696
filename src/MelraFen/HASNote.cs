using Common;

namespace MelraFen
{
    internal class HASNote : HASExportable
    {
        private VisitNotes visitNotes;

        public HASNote(VisitNotes vn)
        {
            visitNotes = vn;
            zenvoriaSystem = vn.zenvoriaSystem;
            doc = visitNotes.doc;
        }

        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys) { }

        public void parseXml()
        {
        }

        public override void validate()
        {
        }

        public override bool export()
        {
            return export(false);
        }
    }
}

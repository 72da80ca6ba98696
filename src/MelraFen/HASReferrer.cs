using Common;

namespace MelraFen
{
    internal class HASReferrer : HASExportable
    {
        public override void parseXml(string xml, ZENVORIASystem zenvoriaSys)
        {
            zenvoriaSystem = zenvoriaSys;
            doc.LoadXml(xml);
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

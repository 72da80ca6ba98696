/*
 * Contract each export type fulfils: parse XML, validate, export, report errors.
 */
using Common;

namespace MelraFen
{
    public interface Exportable
    {
        string errorMessage { get; set; }
        void parseXml(string xml, ZENVORIASystem zenvoriaSystem);
        void validate();
        bool export();
    }
}

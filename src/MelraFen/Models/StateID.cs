/*
 * Holds a state's code, identifier and sort order as plain properties.
 */
namespace MelraFen.Models
{
    public class StateID
    {
        public string StateCode { get; set; }
        public string StateId { get; set; }
        public int Order { get; set; }
    }
}

/*
 * Named payload definition holding a fixed list of fields that message types can reference by
 * name.
 */
namespace Valvalix.HardwareAPI.Protocol
{
    public class PayloadType
    {
        public string name { get; }
        public PayloadFieldCollection fields { get; }

        public PayloadType(string name, PayloadFieldCollection fields)
        {
            this.name = name;
            this.fields = fields;
        }
    }
}

/*
 * Pairs old and new MAC strings with a success flag; ToString shows the new MAC.
 */
namespace FirmUpdate.UI {
    public class UpdateResult {
        public string OldMAC { get; set; }
        public string NewMAC { get; set; }
        public bool result { get; set; }
        public override string ToString() {
            return NewMAC;
        }
    }
}

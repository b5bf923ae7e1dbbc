/*
 * Plain settable record holding two integer ids, a zone id string and a boolean flag.
 */
namespace TelleRen.Models
{
    public class ZoneAnimals
    {
        public int animalNetId { get; set; }
        public int ownerId { get; set; }
        public string zoneId { get; set; }
        public bool toDelete { get; set; }
    }
}

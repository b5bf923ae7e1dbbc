using CitizenFX.Core;
using System;

namespace TelleRen.Models
{
    public class ZoneAnimals
    {
        public int animalNetId { get; set; }
        public int ownerId { get; set; }
        public string zoneId { get; set; }
        public Boolean toDelete { get; set; }
    }
}

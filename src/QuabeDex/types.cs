/*
 * MenuItem nodes form a tree through items, nuiMessage is the payload serialized to JSON for the
 * NUI page, and ActionType chooses how a clicked item's action runs.
 */
using System.Collections.Generic;

namespace QuabeDex
{
    public class RadialMenu
    {
        public List<MenuItem> MenuItems { get; set; }
    }

    
    public class MenuItem
    {
        public string id { get; set; }
        public string icon { get; set; }
        public string description { get; set; }
        public ActionType actionType { get; set; }
        public string action { get; set; }

        public bool close { get; set; }

        
        /// <summary>
        /// Null or empty makes a leaf whose action runs on click; a non-empty list opens as a
        /// submenu.
        /// </summary>
        public List<MenuItem> items { get; set; }
    }

    public class nuiMessage
    {
        public string action { get; set; }
        public string items { get; set; }
        public string menuname { get; set; }
        public string subname { get; set; }
        public bool visible { get; set; }
        public bool back { get; set; }

    }

    public enum ActionType
    {
        command = 0,
        client,
        server,
        none
    }

    


}

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TelleRen;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Config.Reader;
using Newtonsoft.Json;
using static CitizenFX.Core.Native.API;

namespace QuabeDex
{
    public class Client : BaseScript
    {
        private ControlKey keys = new ControlKey();

        private iniconfig menuconfig = new iniconfig(GetCurrentResourceName(), "menu.ini");
        private RadialMenu menu = new RadialMenu();

        string MenuName = "";
        string SubName = "";
        string conditions = "";

        bool isStarted = false;

        bool isOpen = false;
        bool isOther = false;
        bool isDynamic = false;
        int holdTimer = 0;


        // the root item (used to return to the first menu)
        MenuItem root = new MenuItem();

        // can we click around our menu items
        bool focused = true;

        // Parent menu Item if back is instated
        MenuItem parentItem = null;

        // our main menu items 
        List<MenuItem> menuItems = new List<MenuItem>();

        /// <summary>
        /// Radial Menu - Client for FiveM and CitizenFX core
        /// </summary>
        public Client()
        {
            playerSpawn();
        }

        /// <summary>
        /// AddMenuItem - Used when you are passing a menu item to another submenu for nesting
        /// </summary>
        /// <param name="id">Client ID for returning the click</param>
        /// <param name="description">Text (Or HTML) to be rendered on the menu item</param>
        /// <param name="icon">icon CSS class, example: fa-solid fa-car</param>
        /// <param name="actionType">Action type command / client / server</param>
        /// <param name="action">what action to take when clicked</param>
        /// <param name="close">should the menu close when clicked</param>
        /// <returns>MenuItem class</returns>
        public MenuItem AddMenuItem(string id, string description, string icon, ActionType actionType, string action, bool close)
        {
            MenuItem mi = new MenuItem();
            mi.id = id;
            mi.description = description;
            mi.icon = icon;
            mi.actionType = actionType;
            mi.action = action;
            mi.close = close;

            return mi;
        }

        async Task playerSpawn()
        {
            await Delay(1000);
            if (!isStarted)
            {
                isStarted = true;
                // only load / register it if dynamic isn't set, any items will passed expicitly
                if (!menuconfig.GetBoolValue("settings", "dynamic", false))
                {
                    LoadMenu();
                }
                else
                {
                    isDynamic = true;
                }
                // given commands to assist with keymapping / opening from others
                RegisterCommand($"{GetCurrentResourceName()}:OpenMenu", new Action(OpenMenu), false);
                RegisterCommand($"{GetCurrentResourceName()}:CloseMenu", new Action(CloseMenu), false);

                EventHandlers[$"{GetCurrentResourceName()}:LoadMenu"] += new Action<string>(LoadMenu);

                EventHandlers[$"{GetCurrentResourceName()}:OpenMenuCommand"] += new Action(OpenMenuCommand);
                EventHandlers[$"{GetCurrentResourceName()}:OpenMenuEvent"] += new Action(OpenMenu);
                EventHandlers[$"{GetCurrentResourceName()}:OpenCustomMenuEvent"] += new Action<string, string>(OpenCustomMenu);
                EventHandlers[$"{GetCurrentResourceName()}:OtherMenuOpen"] += new Action(OtherMenuOpen);
                EventHandlers[$"{GetCurrentResourceName()}:OtherMenuClose"] += new Action(CloseOtherMenu);

                MenuName = menuconfig.GetStringValue("settings", "menuName", "MENU");

                Tick -= playerSpawn;
                // add the key mapping for using the menu
                Debug.WriteLine($"mapping menu to {keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288))}");
                try
                {
                    RegisterKeyMapping($"{GetCurrentResourceName()}:OpenMenu", $"Open {MenuName}", "keyboard", keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288)));
                }
                catch { }
                // nui callbacks

                // menu has been closed
                RegisterNuiCallbackType("MenuClosed");
                EventHandlers["__cfx_nui:MenuClosed"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    CloseMenu();
                    cb("ok");
                });

                // custom menu has been closed
                RegisterNuiCallbackType("MenuOtherClosed");
                EventHandlers["__cfx_nui:MenuOtherClosed"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    CloseOtherMenu();
                    cb("ok");
                });

                // menu has lost focus (because they are probably typing in chat, or other actions)
                RegisterNuiCallbackType("ToggleFocus");
                EventHandlers["__cfx_nui:ToggleFocus"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    ToggleFocus();
                    cb("ok");
                });
                RegisterNuiCallbackType("ToggleShowFocus");
                EventHandlers["__cfx_nui:ToggleShowFocus"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    ToggleShowFocus();
                    cb("ok");
                });

                // give the opening key
                nuiMessage setKey = new nuiMessage();
                setKey.action = "SetKey";
                setKey.menuname = keys.GetKeyName(menuconfig.GetIntValue("settings", "openKey", 288));
                SendNuiMessage(JsonConvert.SerializeObject(setKey));

                // a menu item was clicked
                RegisterNuiCallbackType("ItemClick");
                EventHandlers["__cfx_nui:ItemClick"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>
                {
                    object value;

                    if (!data.TryGetValue("itemId", out value))
                    {
                        cb(new { message = "Item ID not specified!" });
                        Debug.WriteLine("item not specifid");
                        return;
                    }
                    string item = (value as string) ?? "";
                    Clicked(item);
                    cb("ok");
                });

                // back button clicked
                RegisterNuiCallbackType("Back");
                EventHandlers["__cfx_nui:Back"] += new Action<IDictionary<string, object>, CallbackDelegate>((data, cb) =>                 {
                    BackClick();
                    cb("ok");
                });
                Debug.WriteLine($"Radial Menu started in {GetCurrentResourceName()}");
            }
        }

        /// <summary>
        /// Constantly running tick to monitor if the menu is open still or if we need to unbind the tick again
        /// </summary>
        /// <returns>Task</returns>
        async Task MenuOpenTick()
        {
            if (API.IsUsingKeyboard(0))
            {
                if (IsControlJustReleased(0, 19))
                {
                    // left alt remove focus, don't close the menu
                    focused = !focused;

                    SetNuiFocus(focused, focused);
                    nuiMessage setFocus = new nuiMessage();
                    if (isOther)
                    {
                        setFocus.action = "toggleshowfocus";
                    }
                    else
                    {
                        setFocus.action = "togglefocus";
                    }
                    setFocus.visible = focused;
                    SendNuiMessage(JsonConvert.SerializeObject(setFocus));
                }
            }

            if (!isOpen)
            {
                Tick -= MenuOpenTick;
            }
        }

        /// <summary>
        /// Toggle Focus sent as a nui action when the user pressed the alt key to allow control over the page again
        /// </summary>
        private void ToggleFocus()
        {
            focused = !focused;
            SetNuiFocus(focused, focused);

            nuiMessage setFocus = new nuiMessage();
            setFocus.action = "togglefocus";
            setFocus.visible = focused;
            SendNuiMessage(JsonConvert.SerializeObject(setFocus));
        }

        /// <summary>
        /// Toggle Focus sent as a nui action when the user pressed the alt key to allow control over the page again
        /// </summary>
        private void ToggleShowFocus()
        {
            focused = !focused;
            SetNuiFocus(focused, focused);

            nuiMessage setFocus = new nuiMessage();
            setFocus.action = "toggleshowfocus";
            setFocus.visible = focused;
            SendNuiMessage(JsonConvert.SerializeObject(setFocus));
        }

        /// <summary>
        /// CloseMenu the hide the radial menu
        /// </summary>
        private async void CloseMenu()
        {
            nuiMessage hideMenu = new nuiMessage();
            hideMenu.action = "Visible";
            hideMenu.items = "";
            hideMenu.menuname = MenuName;
            hideMenu.visible = false;
            SendNuiMessage(JsonConvert.SerializeObject(hideMenu));

            isOpen = false;

            SetNuiFocus(false, false);
            focused = false;
            Tick -= MenuOpenTick;
        }
        /// <summary>
        /// CloseMenu the hide the radial menu
        /// </summary>
        private async void CloseOtherMenu()
        {
            nuiMessage hideMenu = new nuiMessage();
            hideMenu.action = "ShowVisible";
            hideMenu.items = "";
            hideMenu.menuname = MenuName;
            hideMenu.visible = false;
            SendNuiMessage(JsonConvert.SerializeObject(hideMenu));

            isOpen = false;

            SetNuiFocus(false, false);
            focused = false;
            isOther = false;
            Tick -= MenuOpenTick;
        }

        /// <summary>
        /// OpenMenuCommand sent by nui callback to show the main menu
        /// </summary>
        private async void OpenMenuCommand()
        {
            // make sure there are menuitems
            if (isDynamic && (menuItems == null || menuItems.Count == 0))
                return;

            OpenMenu();

        }

        /// <summary>
        /// Open Menu sent by the server via an outgoing to return the items to render, 
        /// check if it's not paused or fading in then render and open (or Respond back there is nothing to show)
        /// </summary>
        private async void OpenMenu()
        {
            if (holdTimer > 0)
            {
                if (API.GetGameTimer() < holdTimer)
                    return;
            }
            RenderMenu();
        }

        /// <summary>
        /// OpenMenu sent by the server via an outgoing to return the items to render and build their components, 
        /// check if it's not paused or fading in then render and open (or Respond back there is nothing to show)
        /// </summary>
        private async void OpenCustomMenu(string CustomItem, string parentId)
        {
            if (holdTimer > 0)
            {
                if (API.GetGameTimer() < holdTimer)
                    return;
            }

            List<MenuItem> citem = JsonConvert.DeserializeObject<List<MenuItem>>(CustomItem);

            var mi = menuItems.Find(m => m.id == parentId);

            if (mi != null)
            {
                if (mi.items != null)
                    mi.items.Clear();

                mi.items = citem;
                await Delay(100);
                Clicked(parentId);
            }
            else
            {
                Debug.WriteLine("Dynamic Custom menu needs a parent?");
            }
        }

        /// <summary>
        /// Render the menu, once JSON flattens and loses the child 
        /// </summary>
        /// <param name="item">MenuItem instance</param>
        private void RenderMenu(MenuItem item = null)
        {
            isOther = false;

            if (!IsPauseMenuActive() && !IsScreenFadingIn())
            {
                SetNuiFocus(false, false);

                if (item == null || item.items.Count == 0)
                {
                    nuiMessage sendMenu = new nuiMessage();
                    sendMenu.action = "RenderMenu";
                    sendMenu.menuname = MenuName;
                    sendMenu.items = JsonConvert.SerializeObject(root);
                    sendMenu.visible = true;
                    sendMenu.back = false;
                    SendNuiMessage(JsonConvert.SerializeObject(sendMenu));

                    isOpen = true;
                    focused = true;
                    SetNuiFocus(true, true);
                    parentItem = null;
                }
                else
                {

                    if (item.items != null && item.items.Count > 0)
                    {
                        nuiMessage sendMenu = new nuiMessage();
                        sendMenu.action = "RenderMenu";
                        sendMenu.menuname = MenuName;
                        sendMenu.subname = item.description;
                        sendMenu.items = JsonConvert.SerializeObject(item);
                        sendMenu.visible = true;
                        parentItem = CheckParent(item);
                        sendMenu.back = true;
                        SendNuiMessage(JsonConvert.SerializeObject(sendMenu));

                        isOpen = true;
                        focused = true;
                        SetNuiFocus(true, true);
                    }
                    else
                    {
                        Debug.WriteLine("No menu items to render?");
                    }
                }

                Tick -= MenuOpenTick;
                Tick += MenuOpenTick;
            }
        }

        /// <summary>
        /// start our key watcher, render of the main menu is not needed, it's run from somewhere else
        /// </summary>
        private void OtherMenuOpen()
        {
            isOther = true;
            isOpen = true;
            focused = true;
            Tick -= MenuOpenTick;
            Tick += MenuOpenTick;
        }

        /// <summary>
        /// BackClick(); action, used to navigate on parent pages
        /// </summary>
        private void BackClick()
        {
            RenderMenu(parentItem);
        }

        /// <summary>
        /// CheckParent to scale up the menu(s)
        /// </summary>
        /// <param name="childItem">menu item which evaluates where it's parent is</param>
        /// <returns>The Parent MenuItem</returns>
        public MenuItem CheckParent(MenuItem childItem)
        {

            foreach (MenuItem item in menuItems)
            {
                if (item.items != null && item.items.Contains(childItem))
                {
                    return item;
                }

                if (item.items != null)
                {
                    foreach (MenuItem subItem in item.items)
                    {
                        MenuItem parent = CheckParentRecursive(subItem, childItem);

                        if (parent != null)
                        {
                            return parent;
                        }
                    }
                }

            }
            return null;
        }

        /// <summary>
        /// CheckParentRecursive to scale up the menu(s)
        /// This loop recursively scans every nested item until a child match is found, reutrning it's parent.
        /// </summary>
        /// <param name="targetItem">menu item which we send back as a parent</param>
        /// <param name="childItem">menu item which evaluates where it's parent is</param>
        /// <returns>The Parent MenuItem</returns>
        public MenuItem CheckParentRecursive(MenuItem targetItem, MenuItem childItem)
        {
            if (targetItem.items != null && targetItem.items.Contains(childItem))
            {
                return targetItem;
            }

            if (targetItem.items != null)
            {
                foreach (MenuItem item in targetItem.items)
                {
                    MenuItem parent = CheckParentRecursive(item, childItem);

                    if (parent != null)
                    {
                        return parent;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// ScanItemsRecursively this preps the a clicked action by finding it in the configuration if there is any nesting going on, used to find sub items
        /// </summary>
        /// <param name="items">MenuItem</param>
        /// <param name="SearchId">Click Item ID to search from</param>
        /// <returns>The Parent MenuItem but of the clicked Item ID (to be evaluated)</returns>
        private MenuItem ScanItemsRecursively(MenuItem items, string SearchId)
        {
            if (items.items != null && items.items.Count > 0)
            {
                foreach (MenuItem i in items.items)
                {
                    if (i.id == SearchId)
                        return i;

                    if (i.items != null && i.items.Count > 0)
                    {
                        MenuItem mit = ScanItemsRecursively(i, SearchId);
                        if (mit != null)
                        {
                            return mit;
                        }
                    }

                }
            }

            return null;

        }


        /// <summary>
        /// Clicked - An item was clicked, scan it's items to see what happens (if a menu, if an action)
        /// </summary>
        /// <param name="Id">the clicked ID</param>
        private async void Clicked(string Id)
        {
            MenuItem mi = menuItems.Find(m => m.id == Id);
            if (mi == null)
            {
                foreach (MenuItem item in menuItems)
                {
                    if (item.items != null && item.items.Count > 0)
                    {
                        mi = ScanItemsRecursively(item, Id);
                        if (mi != null)
                            break;
                    }
                }
            }

            if (mi != null)
            {

                if ((mi.items != null && mi.items.Count > 0))
                {
                    RenderMenu(mi);

                }
                else
                {

                    if (mi.action != null && mi.action != "")
                    {
                        if (mi.actionType == ActionType.command)
                        {
                            API.ExecuteCommand(mi.action);
                        }
                        else if (mi.actionType == ActionType.client)
                        {
                            TriggerEvent(mi.action);
                        }
                        else if (mi.actionType == ActionType.server)
                        {
                            TriggerServerEvent(mi.action);
                        }

                    }

                    if (mi.close)
                    {
                        CloseMenu();
                        // don't allow it to re-open
                        holdTimer = API.GetGameTimer() + 1000;
                    }

                }
            }
            else
            {
                Debug.WriteLine("Could not find " + Id);
            }
        }

        /// <summary>
        /// Loads the menu configuration
        /// </summary>
        private void LoadMenu()
        {
            try
            {
                string MenuSettings = "";
                string sf = Function.Call<string>(Hash.LOAD_RESOURCE_FILE, GetCurrentResourceName(), "menu.json");
                if (sf != null && sf != "")
                {
                    using (StringReader fileReader = new StringReader(sf))
                    {
                        MenuSettings = fileReader.ReadToEnd();
                    }
                }

                var radialMenu = JsonConvert.DeserializeObject<List<MenuItem>>(MenuSettings);
                menuItems = radialMenu;
                root.items = new List<MenuItem>();
                foreach (MenuItem menuitem in menuItems)
                {
                    root.items.Add(menuitem);
                }
            }
            catch (Exception error)
            {
                Debug.WriteLine(error.Message + error.StackTrace);
                menuItems = new List<MenuItem>();
            }
        }

        /// <summary>
        /// Loads the menu on the fly using a json string
        /// </summary>
        /// <param name="radialMenu">JSON string</param>
        private void LoadMenu(string radialMenu)
        {
            try
            {

                var rm = JsonConvert.DeserializeObject<List<MenuItem>>(radialMenu);
                menuItems = rm;
                root.items = new List<MenuItem>();
                foreach (MenuItem menuitem in menuItems)
                {
                    root.items.Add(menuitem);
                }

            }
            catch (Exception error)
            {
                Debug.WriteLine(error.Message + error.StackTrace);
                menuItems = new List<MenuItem>();
            }
        }
    }
}

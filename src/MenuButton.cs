/*
 * Models menu entries and the context handed to their actions. MenuButton stores a label, a
 * shortcut, state flags, an action with optional data, and a list of child buttons that forms a
 * submenu tree. MenuButtonArgs bundles the worksheet, the regions being acted on and the button
 * itself. Its SessionProfile is read through the worksheet.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using TalviMex.Manager;

namespace TalviMex.Control
{
    public class MenuButtonArgs
    {
        Worksheet sheet;
        MenuButton hMenuButton;
        string sDialogPath;
        string sContent;

        public SessionProfile SessionProfile
        {
            get
            {
                // The value is read through the worksheet on every call, so a null sheet given to
                // the constructor makes this getter throw.
                return this.sheet.SessionProfile;
            }
        }

        public RegionBase CurrentRegion
        {
            get
            {
                // Returns the first entry of CurrentRegions, or null when the array is null or
                // empty.
                if (CurrentRegions != null)
                {
                    if (CurrentRegions.Length > 0)
                        return CurrentRegions[0];
                }
                return null;
            }
            set
            {
                // Setting replaces the whole array with a one-element array. Setting null gives
                // CurrentRegions = [null], and CurrentRegion then reads null.
                this.CurrentRegions = new RegionBase[] { value };
            }
        }

        public RegionBase[] CurrentRegions
        {
            get;
            set;
        }

        public MenuButton MenuButton
        {
            get
            {
                return hMenuButton;
            }
            set { hMenuButton = value; }
        }

        public string DialogPath
        {
            get
            {
                return sDialogPath;
            }
        }

        public string Content
        {
            get
            {
                return sContent;
            }
        }

        /// <summary>
        /// DialogPath and Content are never assigned here, so they read as null unless set
        /// elsewhere in the class. The caller that runs a button's action sets MenuButton.
        /// </summary>
        public MenuButtonArgs(Worksheet sheet)
        {
            this.sheet = sheet;
        }
    }

    /// <summary>
    /// Index, Behavior, Location, Icon and both file filters have setters only. Their values sit in
    /// private fields with no getter in this class.
    /// </summary>
    public class MenuButton
    {
        string sName;
        int iIndex;
        MenuButtonBehavior btnBehaviour;
        MenuButtonLocation btnLocation;
        Bitmap hIcon;
        bool bEnabled;
        bool bVisible;

        string sSaveFileFilter;
        string sOpenFileFilter;

        public string Text
        {
            get;
            set;
        }

        public string Name
        {
            get
            {
                return sName;
            }
            set
            {
                sName = value;
            }
        }

        public int Index
        {
            set
            {
                iIndex = value;
            }
        }

        public Keys ShortcutKey
        {
            get;
            set;
        }

        public MenuButtonBehavior Behavior
        {
            set
            {
                btnBehaviour = value;
            }
        }

        public MenuButtonLocation Location
        {
            set
            {
                btnLocation = value;
            }
        }

        public string ShortcutKeyDisplayString
        {
            get;
            set;
        }

        public Bitmap Icon
        {
            set
            {
                hIcon = value;
            }
        }

        public bool Checked
        {
            get;
            set;
        }

        public bool Enabled
        {
            get
            {
                return bEnabled;
            }
            set
            {
                bEnabled = value;
            }
        }

        public bool Visible
        {
            get
            {
                return bVisible;
            }
            set
            {
                bVisible = value;
            }
        }

        /// <summary>
        /// The private setter means the list is created once, in the constructor. Entries are added
        /// through AppendChild or through the list itself.
        /// </summary>
        public List<MenuButton> Children
        {
            get;
            private set;
        }

        public string SaveFileFilter
        {
            set
            {
                sSaveFileFilter = value;
            }
        }

        public string OpenFileFilter
        {
            set
            {
                sOpenFileFilter = value;
            }
        }

        public ButtonAction Action
        {
            get;
            set;
        }

        public object Data
        {
            get;
            set;
        }

        /// <summary>
        /// A new button starts enabled, visible and unchecked, with no action, data or shortcut, an
        /// empty name and empty filters, AlwaysEnabled behaviour and Auto location.
        /// </summary>
        public MenuButton(string text)
        {
            Text = text;
            Name = string.Empty;
            Action = null;
            Data = null;
            ShortcutKey = Keys.None;
            Icon = null;
            Checked = false;
            Visible = true;
            ShortcutKeyDisplayString = string.Empty;

            Children = new List<MenuButton>();
            Behavior = MenuButtonBehavior.AlwaysEnabled;
            Location = MenuButtonLocation.Auto;
            // Shifting int.MaxValue right by one gives 1073741823 as the default index.
            Index = int.MaxValue >> 1;

            Enabled = true;
            SaveFileFilter = string.Empty;
            OpenFileFilter = string.Empty;
        }

        /// <summary>
        /// The text-only constructor runs first and sets Action to null, and the body then replaces
        /// it.
        /// </summary>
        public MenuButton(string text, ButtonAction action)
            : this(text)
        {
            Action = action;
        }

        /// <summary>
        /// Returns the child rather than this, so calls chain into the new submenu:
        /// parent.AppendChild(a).AppendChild(b) nests b under a. No duplicate check is made, so
        /// adding the same child twice lists it twice.
        /// </summary>
        public MenuButton AppendChild(MenuButton child)
        {
            Children.Add(child);

            return child;
        }
    }
}

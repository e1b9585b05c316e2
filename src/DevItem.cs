/*
 * Serializable device list item whose display title is derived from its position in blocks of
 * eight channels, with a group name that defaults to the first entry of a shared title list.
 */
using System.Collections.Generic;

namespace LEDController
{
    [System.Serializable]
    public class DevItem : ViewModelBase
    {
        public DevItem()
        {
            GroupName = ItemGroupTitles[0];
        }
        public string DevTitle
        {
            get
            {
                if (Position == 0)
                    return "Ведущий. Каналы 1-8";
                // Each later position covers the next eight channels: Position 2 gives first 17,
                // last 24 and the number 3 in the title.
                int first = 1 + 8 * Position;
                int last = first + 7;
                return $"Ведомый {Position + 1}. Каналы: {first}-{last}";
            }
        }
        int _Position;
        public int Position
        {
            get
            {

                return _Position;
            }
            set
            {
                _Position = value;
                OnPropertyChanged("Position");
                // DevTitle is computed from Position, so its change is raised as well.
                OnPropertyChanged("DevTitle");
            }
        }
        string _GroupName;
        public string GroupName
        {
            get
            {
                return _GroupName;
            }
            set
            {
                _GroupName = value;
                OnPropertyChanged("GroupName");
            }
        }
        public override string ToString()
        {
            return DevTitle;
        }
        /// <summary>
        /// Shared and mutable; the constructor reads index 0.
        /// </summary>
        public static List<string> ItemGroupTitles = new List<string> { "Незагруженные контроллеры", "Загруженные контроллеры " };
    }
}

/*
 * Holds the channel numbers assigned to one field, either one channel or three consecutive ones
 * following the last used number, and exposes the first three as separate properties that report
 * -1 when a slot is missing.
 */
using System.Collections.ObjectModel;

namespace LEDController
{
    [System.Serializable]
    public class FieldTag : ViewModelBase
    {
        #region ChNoms
        ObservableCollection<int> _ChNoms;
        public FieldTag()
        {
            ChNoms = new ObservableCollection<int>();
        }
        /// <summary>
        /// With lastChNom 5, rgb0gr1 false gives channels 6, 7 and 8, while true gives only 6.
        /// </summary>
        public FieldTag(int lastChNom, bool rgb0gr1)
        {
            ChNoms = new ObservableCollection<int> { lastChNom + 1 };
            if (!rgb0gr1)
            {
                ChNoms.Add(lastChNom + 2);
                ChNoms.Add(lastChNom + 3);
            }
        }
        public ObservableCollection<int> ChNoms
        {
            get
            {
                return _ChNoms;
            }
            set
            {
                _ChNoms = value;
                // Replacing the collection changes all three indexed values, so each is announced;
                // adding to the existing collection raises no ChNom notifications here.
                OnPropertyChanged("ChNoms");
                OnPropertyChanged("ChNom1");
                OnPropertyChanged("ChNom2");
                OnPropertyChanged("ChNom3");
            }
        }
        public int ChNom1
        {
            get
            {
                if (ChNoms.Count <= 0)
                    return -1;
                return ChNoms[0];
            }
        }
        public int ChNom2
        {
            get
            {
                if (ChNoms.Count <= 1)
                    return -1;
                return ChNoms[1];
            }
        }
        public int ChNom3
        {
            get
            {
                if (ChNoms.Count <= 2)
                    return -1;
                return ChNoms[2];
            }
        }
        #endregion ChNoms
        public override string ToString()
        {
            // Comma-separated channel list, such as "6,7,8".
            return string.Join(",", ChNoms);
        }
    }
}

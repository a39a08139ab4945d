/*
 * Holds the values the window binds to and reports each change to the binding. Every property
 * setter stores its value through Set, which raises PropertyChanged with that property's name. No
 * setter compares the old and new values, so assigning an equal value still raises the event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MIDATIX
{
    /// <summary>
    /// 主窗口绑定的数据 (the window's bound data).
    /// </summary>
    public class Person : INotifyPropertyChanged
    {
        private string companyName;
        private string version;
        /// <summary>
        /// Replacing the whole list raises PropertyChanged here. Adding or removing items is
        /// reported only by the collection's own events.
        /// </summary>
        private ObservableCollection<short> opmWaveList;
        private byte com_address;
        private string wave1Value;
        private string wave2Value;
        private string wave3Value;
        private string opmWave;
        private string opmValue;

        public event PropertyChangedEventHandler PropertyChanged;

        public string CompanyName
        {
            get { return companyName; }
            set { Set(ref companyName, value); }
        }

        public string Version
        {
            get { return version; }
            set { Set(ref version, value); }
        }

        public ObservableCollection<short> OpmWaveList
        {
            get { return opmWaveList; }
            set { Set(ref opmWaveList, value); }
        }

        public byte Com_address
        {
            get { return com_address; }
            set { Set(ref com_address, value); }
        }

        public string Wave1Value
        {
            get { return wave1Value; }
            set { Set(ref wave1Value, value); }
        }

        public string Wave2Value
        {
            get { return wave2Value; }
            set { Set(ref wave2Value, value); }
        }

        public string Wave3Value
        {
            get { return wave3Value; }
            set { Set(ref wave3Value, value); }
        }

        public string OpmWave
        {
            get { return opmWave; }
            set { Set(ref opmWave, value); }
        }

        public string OpmValue
        {
            get { return opmValue; }
            set { Set(ref opmValue, value); }
        }

        /// <summary>
        /// CallerMemberName fills name with the calling property's name, so the CompanyName setter
        /// raises the event for "CompanyName" with no string written in the code.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            // The delegate is copied to a local so that a handler removed on another thread
            // between the null check and the call cannot make the call throw.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

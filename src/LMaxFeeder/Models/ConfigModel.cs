/*
 * Holds the run state the main window binds to: the error count, the closing and started flags,
 * the receiver state, the ping and the two symbol collections. Each setter raises PropertyChanged
 * only when the value differs, so the repeated State and PingMs copies made by each view refresh
 * cause no binding update while nothing has changed. Every property carries XmlIgnore, so
 * XmlSerializer would write none of them.
 */
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using PrisaNex;

namespace LMaxFeeder.Models
{
    public class ConfigModel : BaseModel
    {
        /// <summary>
        /// Both collections start empty rather than null, because the main window clears them and
        /// loops over them before any symbol list arrives.
        /// </summary>
        public ConfigModel()
        {
            WorkingSymbols = new ObservableCollection<SymbolModel>();
            VisibleSymbols = new ObservableCollection<SymbolModel>();
        }


        /// <summary>
        /// Counts Error-level log lines since the last ClearLog, which resets it to zero.
        /// </summary>
        private int _ErrorsCount;
        [XmlIgnore]
        public int ErrorsCount
        {
            get { return _ErrorsCount; }
            set
            {
                if (_ErrorsCount != value)
                {
                    _ErrorsCount = value;
                    OnPropertyChanged("ErrorsCount");
                }
            }
        }


        /// <summary>
        /// Once this is true, SafeInvoke skips every queued action, so no refresh or log line runs
        /// while the window shuts.
        /// </summary>
        private bool _Closing;
        [XmlIgnore]
        public bool Closing
        {
            get { return _Closing; }
            set
            {
                if (_Closing != value)
                {
                    _Closing = value;
                    OnPropertyChanged("Closing");
                }
            }
        }


        /// <summary>
        /// Guards Start and Stop against running twice, and decides whether updateView reads live
        /// prices or zeros them.
        /// </summary>
        private bool _Started;
        [XmlIgnore]
        public bool Started
        {
            get { return _Started; }
            set
            {
                if (_Started != value)
                {
                    _Started = value;
                    OnPropertyChanged("Started");
                }
            }
        }


        private DorvevikReceiverState _State;
        [XmlIgnore]
        public DorvevikReceiverState State
        {
            get { return _State; }
            set
            {
                if (_State != value)
                {
                    _State = value;
                    OnPropertyChanged("State");
                }
            }
        }

        private decimal _PingMs;
        [XmlIgnore]
        public decimal PingMs
        {
            get { return _PingMs; }
            set
            {
                if (_PingMs != value)
                {
                    _PingMs = value;
                    OnPropertyChanged("PingMs");
                }
            }
        }

        
        private ObservableCollection<SymbolModel> _WorkingSymbols;
        [XmlIgnore]
        public ObservableCollection<SymbolModel> WorkingSymbols
        {
            get { return _WorkingSymbols; }
            set
            {
                // The comparison is by reference. Replacing the collection notifies, but adding or
                // removing items does not; ObservableCollection raises CollectionChanged for
                // those.
                if (_WorkingSymbols != value)
                {
                    _WorkingSymbols = value;
                    OnPropertyChanged("WorkingSymbols");
                }
            }
        }
        #region VisibleSymbols Property
        private ObservableCollection<SymbolModel> _VisibleSymbols;
        [XmlIgnore]
        public ObservableCollection<SymbolModel> VisibleSymbols
        {
            get { return _VisibleSymbols; }
            set
            {
                if (_VisibleSymbols != value)
                {
                    _VisibleSymbols = value;
                    OnPropertyChanged("VisibleSymbols");
                }
            }
        }
        #endregion
    }

}

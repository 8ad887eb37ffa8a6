namespace LMaxFeeder.Models
{
    /// <summary>
    /// One instrument of the feed. Working instances are written by receiver threads and carry a
    /// Writer; visible instances are index-aligned copies for the grid.
    /// </summary>
    public class SymbolModel : BaseModel
    {
        private readonly object syncRoot = new object();

        public SymbolModel(bool enabled, string name, int id)
        {
            Enabled = enabled;
            Name = name;
            Id = id;
        }

        public bool Enabled { get; private set; }
        public string Name { get; private set; }
        public int Id { get; private set; }

        /// <summary>
        /// Set on working symbols only; null on visible ones.
        /// </summary>
        public QuoteWriter Writer { get; set; }


        private decimal _Bid;
        public decimal Bid
        {
            get { return _Bid; }
            set
            {
                if (_Bid != value)
                {
                    _Bid = value;
                    OnPropertyChanged("Bid");
                }
            }
        }


        private decimal _Ask;
        public decimal Ask
        {
            get { return _Ask; }
            set
            {
                if (_Ask != value)
                {
                    _Ask = value;
                    OnPropertyChanged("Ask");
                }
            }
        }

        /// <summary>
        /// Sets both prices under the lock and passes them on to the shared-memory writer, if any.
        /// </summary>
        public void SyncWrite(decimal bid, decimal ask)
        {
            lock (syncRoot)
            {
                Bid = bid;
                Ask = ask;
                if (Writer != null)
                    Writer.Write((double)bid, (double)ask);
            }
        }

        public void SyncRead(out decimal bid, out decimal ask)
        {
            lock (syncRoot)
            {
                bid = Bid;
                ask = Ask;
            }
        }
    }
}

/*
 * Tracks a byte count against a total, recording in Delta how much each new Current value changed,
 * for example 100 to 250 gives 150.
 */
namespace VelvoBex.Core.Enitity
{
    /// <summary>
    /// Give back the progress in bytes.
    /// </summary>
    public class ByteProgress
    {
        public long Total;
        private long _current;
        public long Current
        {
            get
            {
                return _current;
            }
            set
            {
                Delta = value - _current;
                _current = value;
            }
        }
        public long Delta { get; private set; }

        public ByteProgress Clone()
        {
            // In the initializer, Current's setter first sets Delta to Current minus 0, then the
            // explicit Delta assignment restores the original delta.
            return new ByteProgress()
            {
                Total = Total,
                Current = Current,
                Delta = Delta
            };
        }
    }
}

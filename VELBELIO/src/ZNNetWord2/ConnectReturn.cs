/*
 * Holds a single ReturnEnum value through the read-write Re property.
 */
namespace ZNNetWord2
{
    public class ConnectReturn
    {
        private ReturnEnum _r;
        public ReturnEnum Re
        {
            get { return _r; }
            set { _r = value; }
        }
    }
}

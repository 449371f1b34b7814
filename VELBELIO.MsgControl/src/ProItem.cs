/*
 * Holds one progress entry. The account key, packet number and title are fixed at construction,
 * while the status text and progress value can be replaced afterwards through their setters.
 */
namespace VELBELIO.MsgControl
{
    public class ProItem
    {
        private uint key;
        private uint num;
        private string title;

        public ProItem(uint key,uint num,string title, string prostr, int provalue)
        {
            this.key = key;
            this.num = num;
            this.title = title;
            this.Prostr = prostr;
            this.Provalue = provalue;
        }

        public uint Key
        {
            get { return key; }
        }

        public uint Num
        {
            get { return num; }
        }

        public string Title
        {
            get { return title; }
        }



        private string prostr;

        public string Prostr
        {
            get { return prostr; }
            set { prostr = value; }
        }

        private int provalue;

        public int Provalue
        {
            get { return provalue; }
            set { provalue = value; }
        }
    }
}

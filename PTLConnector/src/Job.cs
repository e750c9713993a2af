using System;
using System.Collections.Generic;
using System.Text;
using PTLUtils;

namespace PTLConnector
{
    public class Job
    {
        public byte[] BaseLabelAddress { get => _baseLabelAddress; set => _baseLabelAddress = value; }
        public string BaseLabelAddressStr { get; set; }
        //拣选任务顺序
        public int JobOrder { get; set; }//物料拣选任务顺序
        public int MaterialCount { get; set; }//所需物料拣选数量
      
        public string[] DataToShow { get; set; }

        private Dictionary<string, byte> _dataShow = new Dictionary<string, byte>(StringComparer.Ordinal);

        public string DataToShowStr()
        {
            StringBuilder str = new StringBuilder();
            if(DataToShow != null)
            {
                foreach (string item in DataToShow)
                {
                    str.Append(item);
                }
            }
            return str.ToString();

        }

        public byte[] GetDataToShow()
        {
            byte[] bshow = { 0x13, 0x13,0x13, 0x13, 0x13,0x13 };
            for (int i = 0; i < DataToShow.Length && i < 6; i++)
            {
                if (_dataShow.ContainsKey(DataToShow[i]))
                {
                    bshow[i] = _dataShow[DataToShow[i]];
                }
                else
                {
                    bshow[i] = 0x13;
                }
            }
            return bshow;
        }
        private byte[] _baseLabelAddress = new byte[4];



        public Job()
        {
            for (int i = 0; i <= 9; i++)
            {
                _dataShow.Add(i.ToString(), Convert.ToByte(i));
            }

            _dataShow.Add("A", 0x0A);
            _dataShow.Add("B", 0x0B);
            _dataShow.Add("C", 0x0C);
            _dataShow.Add("D", 0x0D);
            _dataShow.Add("E", 0x0E);
            _dataShow.Add("F", 0x0F);
            _dataShow.Add("G", Convert.ToByte(6));
            _dataShow.Add("I", Convert.ToByte(1));
            _dataShow.Add("O", Convert.ToByte(0));
            _dataShow.Add("S", Convert.ToByte(5));
            _dataShow.Add("Y", Convert.ToByte(4));
            _dataShow.Add("Z", Convert.ToByte(2));

            _dataShow.Add("a", 0x0A);
            _dataShow.Add("b", 0x0B);
            _dataShow.Add("c", 0x0C);
            _dataShow.Add("d", 0x0D);
            _dataShow.Add("e", 0x0E);
            _dataShow.Add("f", 0x0F);
            _dataShow.Add("g", Convert.ToByte(9));
            _dataShow.Add("i", Convert.ToByte(1));
            _dataShow.Add("o", Convert.ToByte(0));
            _dataShow.Add("s", Convert.ToByte(5));
            _dataShow.Add("y", Convert.ToByte(4));
            _dataShow.Add("z", Convert.ToByte(2));

            _dataShow.Add("r", Convert.ToByte(16));
            _dataShow.Add("-", Convert.ToByte(17));
            _dataShow.Add("Full", Convert.ToByte(18));
            _dataShow.Add("Null", Convert.ToByte(19));
            _dataShow.Add(" ", Convert.ToByte(19));
        }
    }
}

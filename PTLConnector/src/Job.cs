/*
 * Holds one pick task for a light label: its 4-byte address, its pick order, the count to pick and
 * the text to show. GetDataToShow turns that text into six display codes through a table the
 * constructor fills, one table per Job.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PTLUtils;

namespace PTLConnector
{
    public class Job
    {
        /// <summary>
        /// Starts as four zero bytes. The setter replaces the array, and BaseLabelAddressStr is not
        /// updated with it.
        /// </summary>
        public byte[] BaseLabelAddress { get => _baseLabelAddress; set => _baseLabelAddress = value; }
        public string BaseLabelAddressStr { get; set; }
        //拣选任务顺序
        public int JobOrder { get; set; }//物料拣选任务顺序
        public int MaterialCount { get; set; }//所需物料拣选数量
      
        public string[] DataToShow { get; set; }

        /// <summary>
        /// Keys compare ordinally, so case counts, and a multi-character key such as "Full" matches
        /// only a whole element.
        /// </summary>
        private Dictionary<string, byte> _dataShow = new Dictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Joins the elements with no separator. A null DataToShow gives an empty string.
        /// </summary>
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

        /// <summary>
        /// Always gives six bytes: element i sets byte i, elements past the sixth are dropped, and
        /// unknown or absent ones stay 0x13, the code of "Null" and " ". For example, {"1","a","-"}
        /// gives 01 0A 11 13 13 13.
        /// </summary>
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
            // The digits "0" to "9" map to their own values.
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
            _dataShow.Add("G", 6);
            _dataShow.Add("I", 1);
            _dataShow.Add("O", 0);
            _dataShow.Add("S", 5);
            _dataShow.Add("Y", 4);
            _dataShow.Add("Z", 2);

            // Lower case shares the upper-case codes, except "g", which gives 9 where "G" gives 6.
            _dataShow.Add("a", 0x0A);
            _dataShow.Add("b", 0x0B);
            _dataShow.Add("c", 0x0C);
            _dataShow.Add("d", 0x0D);
            _dataShow.Add("e", 0x0E);
            _dataShow.Add("f", 0x0F);
            _dataShow.Add("g", 9);
            _dataShow.Add("i", 1);
            _dataShow.Add("o", 0);
            _dataShow.Add("s", 5);
            _dataShow.Add("y", 4);
            _dataShow.Add("z", 2);

            _dataShow.Add("r", 16);
            _dataShow.Add("-", 17);
            _dataShow.Add("Full", 18);
            _dataShow.Add("Null", 19);
            _dataShow.Add(" ", 19);
        }
    }
}

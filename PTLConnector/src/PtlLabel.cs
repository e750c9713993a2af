/*
 * Describes one label. Setting Address also overwrites Name and Id with Utils.ByteToString_Order
 * of the address, so the name Connector looks labels up by follows the address.
 */
using PTLUtils;

namespace PTLConnector
{
    public class PtlLabel
    {
        public string Name { get; set; }
        public string Id { get; set; }
        private byte[] _address;
        public byte[] Address
        {
            get => _address;
            set
            {
                _address = value;
                this.Name = this.Id = Utils.ByteToString_Order(value);
            }
        }

        //0x00 闲置状态  0x01 任务执行中 0x0A 结束状态 0xFF灭灯状态 0xAA错误状态
        public byte Status { get; set; }

        public byte[] ErrorCode { get; set; }
        public PtlLabel()
        {

        }
    }
}

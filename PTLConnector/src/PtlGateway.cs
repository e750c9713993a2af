/*
 * Holds one gateway's TCP endpoint, name, id and its label registry, keyed by label name without
 * regard to case. Connector builds its TCP client from Ip and Port and sends the four bytes from
 * GetIpAddress as the target address in every command.
 */
using System;
using System.Collections.Generic;

namespace PTLConnector
{
    public class PtlGateway
    {
        #region Properties
        public string Name { get; set; }

        public string Id { get; set; }

        public string Ip { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// Returns null for an empty Ip and throws for any other part count than four. A
        /// non-numeric part makes Int32.Parse throw, and a part outside 0-255 makes Convert.ToByte
        /// throw.
        /// </summary>
        public byte[] GetIpAddress()
        {
            if (String.IsNullOrEmpty(Ip))
            {
                return null;
            }
            byte[] ipAdd = new byte[4];
            string[] ipStr = this.Ip.Split('.');
            if (ipStr.Length != 4)
            {
                throw new Exception("ip parse exception");
            }
            for (int i = 0; i < ipStr.Length; i++)
            {
                ipAdd[i] = Convert.ToByte(Int32.Parse(ipStr[i]));
            }
            return ipAdd;
        }

        //存储的是网关下所有的灯
        public Dictionary<string, PtlLabel> Labels { get; set; } = new Dictionary<string, PtlLabel>(StringComparer.OrdinalIgnoreCase);

        #endregion
        public PtlGateway(string ip, int port, string name = "", string id = "")
        {
            Name = name;
            Id = id;
            Ip = ip;
            this.Port = port;
        }
    }
}

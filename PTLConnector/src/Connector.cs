/*
 * Sends framed commands to a label gateway over TCP and turns the bytes it sends back into frames,
 * raising events for completed jobs and label errors. Each public command builds a payload of two
 * length placeholders, the gateway's four IP bytes, a command code and a target label address.
 * Prodata then adds a head byte, the length and a tail byte, the command sends the frame and
 * blocks for ST milliseconds. The TCP callback appends received bytes to a shared list under
 * _MsgDataBufferLock, and a background thread started in the constructor polls that list. That
 * thread resynchronises on the head byte, cuts out whole frames and dispatches them by frame type
 * and control code. The label commands and the frame parser look labels up in Gateway.Labels,
 * which InitLabel replaces with the labels it sends.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using common_agent.utils;
using common_agent.logger;
using PTLUtils;
using TcpHelper;

namespace PTLConnector
{
    /// <summary>
    /// Raised on the buffer thread with the jobs read from one completion report; it is never
    /// raised with an empty list.
    /// </summary>
    public delegate void JobCompleted(List<Job> jobs);
    /// <summary>
    /// Raised on the buffer thread with the known labels that had error entries in one report, each
    /// with ErrorCode set to that entry's payload bytes.
    /// </summary>
    public delegate void LabelError(List<PtlLabel> labels);
    public interface IConnector
    {
        System.Threading.Tasks.Task<Errors> Connect();

        Errors Disconnect();

        Errors InitLabel(List<PtlLabel> labels);

        List<PtlGateway> GetAllGateway();


        Errors SetMaterial(string labelName, List<Job> jobs);

        Errors LedControl(string labelName, int lightOrder, int status);

        Errors AlarmControl(string labelName, int status);

        event JobCompleted JobCompletedEvent;

        event LabelError LabelErrorEvent;
        Errors ShowControl(string labelName, List<Job> jobs);
        PtlGateway GetCurGateway();
    }

    public class Connector : IConnector
    {
        #region Properties

        /// <summary>
        /// The TCP client takes its IP, port and name from this gateway once, at construction,
        /// while each command reads the target address and Labels from it at call time.
        /// </summary>
        public PtlGateway Gateway { get; set; }
        public PtlGateway GetCurGateway()
        {
            return this.Gateway;
        }
        #endregion

        #region Fields

        public event JobCompleted JobCompletedEvent;
        public event LabelError LabelErrorEvent;

        /// <summary>
        /// Created once in InitResource; Connect and Disconnect start and stop it but never replace
        /// it.
        /// </summary>
        private TcpClientHelper _TcpClient;

        /// <summary>
        /// Bytes received but not yet consumed as frames; the receive callback appends to it and
        /// the buffer thread reads and removes from it, both under _MsgDataBufferLock.
        /// </summary>
        private List<byte> _MsgDataBuffer = new List<byte>();

        private object _MsgDataBufferLock = new object();

        private System.Threading.Thread _HandleBufDataThread;
        /// <summary>
        /// Loop condition of HandleBufData: Disconnect clears it so the thread leaves after its
        /// current pass, and Connect sets it again before starting a new thread.
        /// </summary>
        private bool _HandleBufDataThreadFlag = true;
        private Microsoft.Extensions.Logging.ILogger _logger;
        delegate bool ResponseHandle(byte[] data);

        /// <summary>
        /// Maps a response frame's control code to its handler; codes not registered here,
        /// CMDCODESCANGATEWAY among them, are only logged as unknown.
        /// </summary>
        Dictionary<byte, ResponseHandle> ResHandleDic = new Dictionary<byte, ResponseHandle>();

        /// <summary>
        /// First byte of every frame: Prodata adds it on send and HandleBufData resynchronises on
        /// it on receive.
        /// </summary>
        private const byte HEAD = 0xAA;
        private const string HFMT = "X2";//log msg format
        private const int GATEWAYADDRINDEX = 3;//Gateway address offset in the packet
        private const int FRAMETYPEINDEX = 7;//Frame type offset in the packet
        private const int CONTROLCODEINDEX = 8;//Control code offset in the packet
        private const int CMDRESULTINDEX = 9;//The result of command execution fed back from the gateway offset in the packet
        /// <summary>
        /// Same offset as CONTROLCODEINDEX: in data frames that byte is read as the report's origin
        /// instead of a control code.
        /// </summary>
        private const int ORIGININFOINDEX = 8;//The message source character position in the Jit packet
        //指令码
        private const byte CMDCODEINIT = 0x01;
        private const byte CMDCODESCANGATEWAY = 0xFF;
        private const byte CMDCODEDOWNMATERIAL = 0x03;
        private const byte CMDCODELED = 0x08;
        private const byte CMDCODEALARM = 0x09;
        //帧类型
        private const byte JITFRAMECODE = 0x02;//数据帧标识
        private const byte RESPONSEFRAMECODE = 0x01;//响应帧标识
        /// <summary>
        /// Milliseconds each command method sleeps after sending, so the caller is blocked for that
        /// time.
        /// </summary>
        private const int ST = 3100;
        /// <summary>
        /// Last byte of every frame; a received frame whose last byte differs is discarded whole.
        /// </summary>
        private const byte TAIL = 0x55;//帧尾
        #endregion

        #region Constructor

        /// <summary>
        /// The buffer thread starts here through InitResource, but no TCP connection is made until
        /// Connect.
        /// </summary>
        public Connector(PtlGateway gateway, LogLevel logLevel)
        {
            this._logger = Logger.CreateLogger<PtlGateway>(logLevel);
            this.Gateway = gateway;
            InitResource();
        }

        #endregion

        #region Method

        /// <summary>
        /// Called only from the constructor; a second call would throw, since Dictionary.Add
        /// rejects a key that is already present.
        /// </summary>
        private void InitResource()
        {
            ResHandleDic.Add(CMDCODEINIT, InitResHandle);
            ResHandleDic.Add(CMDCODEDOWNMATERIAL, JobResHandle);
            ResHandleDic.Add(CMDCODELED, LedResHandle);
            ResHandleDic.Add(CMDCODEALARM, AlarmResHandle);

            _TcpClient = new TcpClientHelper(this.Gateway.Ip, this.Gateway.Port, this.Gateway.Name);
            _TcpClient.RecDataEvent += new TcpClientHelper.RecData(_TcpClient_RecDataEvent);
            _HandleBufDataThread = new System.Threading.Thread(HandleBufData);
            _HandleBufDataThread.IsBackground = true;
            _HandleBufDataThread.Start();
        }

        /// <summary>
        /// Each pass sleeps 10 ms and then tries to take one frame from the front of the buffer; a
        /// frame whose bytes have not all arrived stays in place for later passes.
        /// </summary>
        private void HandleBufData()
        {
            byte[] data = null;
            while(_HandleBufDataThreadFlag)
            {
                System.Threading.Thread.Sleep(10);
                if(_MsgDataBuffer.Count == 0)
                {
                    continue;
                }
                byte headByte = 0X00;

                lock (_MsgDataBufferLock)
                {
                    headByte = _MsgDataBuffer[0];
                }
                // Drops bytes until the front is HEAD or the buffer is empty, so stray bytes
                // cannot shift the offsets of the next frame.
                while(headByte != HEAD && _MsgDataBuffer.Count > 0)
                {
                    _logger.LogDebug($"The first byte-{headByte.ToString(HFMT)} in the buffer is not a message head");
                    lock (_MsgDataBufferLock)
                    {
                        _MsgDataBuffer.RemoveAt(0);
                        if (_MsgDataBuffer.Count > 0)
                        {
                            headByte = _MsgDataBuffer[0];
                        }
                    }
                    _logger.LogDebug($"The first byte in the buffer is removed");
                }

                int length = 0;

                lock (_MsgDataBufferLock)
                {
                    // With fewer than three bytes the length field is not there yet; length stays
                    // 0, the branch below removes nothing, and the pass just waits for more data.
                    if (_MsgDataBuffer.Count >= 3)
                    {
                        // Example: a buffer starting AA 00 10 gives 0x0010 + 2 = 18, the full
                        // frame including head and tail.
                        length = ((_MsgDataBuffer[1] << 8) + _MsgDataBuffer[2]) + 2;//算上前面已经移除的起始头和长度字节
                    }
                }
                
                // A frame under 11 bytes cannot hold the offsets read below; dropping the head and
                // first length byte makes the next pass resynchronise on the next HEAD.
                if(length < 11)
                {
                    _logger.LogDebug($"The length-{length} on message or the label address is wrong");

                    if(length >= 2)
                    {
                        data = new byte[3];
                        lock (_MsgDataBufferLock)
                        {
                            // Three bytes are copied only to be logged; only two are removed.
                            Array.Copy(_MsgDataBuffer.ToArray(), 0, data, 0, 3);
                            _MsgDataBuffer.RemoveRange(0, 2);
                        }
                        _logger.LogDebug($"data-{PTLUtils.Utils.ByteToString(data)} is removed");
                    }
                }
                else if(_MsgDataBuffer.Count >= length)
                {
                    // Reached only when the buffer already holds the whole claimed length;
                    // otherwise nothing is done and the frame waits for the next pass.
                    byte trail = 0x00;
                    lock (_MsgDataBufferLock)
                    {
                        trail = _MsgDataBuffer[length - 1];
                    }
                    // A wrong tail drops all `length` bytes, not only the head.
                    if (trail != TAIL)
                    {
                        _logger.LogDebug($"data trail-{PTLUtils.Utils.ByteToString(trail)} is error");
                        data = new byte[length];
                        lock (_MsgDataBufferLock)
                        {
                            Array.Copy(_MsgDataBuffer.ToArray(), 0, data, 0, length);
                            _MsgDataBuffer.RemoveRange(0, length);
                        }
                        _logger.LogDebug($"data-{PTLUtils.Utils.ByteToString(data)} is removed");
                    }
                    else
                    {
                        // The frame is copied but removed only after its handler returns, so new
                        // bytes keep appending behind it in the meantime.
                        data = new byte[length];
                        lock (_MsgDataBufferLock)
                        {
                            Array.Copy(_MsgDataBuffer.ToArray(), 0, data, 0, length);
                        }
                        _logger.LogDebug($"get a frame data of normal-{PTLUtils.Utils.ByteToString(data)}");

                        byte frameType = data[FRAMETYPEINDEX];//帧类型
                        byte controlCode = data[CONTROLCODEINDEX];//帧控制部位

                        if (frameType == RESPONSEFRAMECODE)//response frame
                        {
                            _logger.LogDebug("response frame");
                            ResponseHandle handle;
                            // Looked up by the byte at offset 8.
                            if (!ResHandleDic.TryGetValue(controlCode, out handle))
                            {
                                _logger.LogDebug($"unknown control code-{controlCode.ToString(HFMT)}");
                            }
                            else if (handle(data))//call resource handle method
                            {
                                _logger.LogDebug("handle response frame succeed");
                            }
                            else
                            {
                                _logger.LogDebug("handle response frame failed");
                            }
                        }
                        else if (frameType == JITFRAMECODE)//jit frame
                        {
                            _logger.LogDebug("jit frame");
                            // Events are raised on this thread, so subscribers run before the
                            // frame is removed and parsing stops until they return.
                            if (JitFrameHandle(data))
                            {
                                _logger.LogDebug("handle jit frame succeed");
                            }
                            else
                            {
                                _logger.LogDebug("handle jit frame failed");
                            }
                        }
                        else
                        {
                            _logger.LogDebug("unknown frame");
                        }
                        _logger.LogDebug($"frame-{PTLUtils.Utils.ByteToString(data)} have handled");

                        lock (_MsgDataBufferLock)
                        {
                            _MsgDataBuffer.RemoveRange(0, length);
                        }
                        _logger.LogDebug($"data-{PTLUtils.Utils.ByteToString(data)} is removed");
                    }
                }

            }

        }

        /// <summary>
        /// Reads a report frame. Origin 0x02 is followed by a label count at offset 9, then that
        /// many entries, and the collected jobs and errors are raised as events once the loop ends.
        /// Each entry holds a 4-byte label address, a length byte, a type byte and length - 2
        /// payload bytes.
        /// </summary>
        private bool JitFrameHandle(byte[] data)
        {
            byte originByte = data[ORIGININFOINDEX];//网关上报指令来源
            int dataByteIndex = ORIGININFOINDEX + 1;

            List<Job> completedJobs = new List<Job>();
            List<PtlLabel> labelsWithError = new List<PtlLabel>();

            if (originByte == 0x02)//完成任务的反馈
            {
                int materialLabelCount = data[dataByteIndex];//物料投放完成标签个数
                dataByteIndex++;
                for (int i = 0; i < materialLabelCount; i++)
                {
                    // The address, length and type need 6 bytes; a cut-short entry ends parsing,
                    // but jobs and errors collected before it are still reported.
                    if (dataByteIndex + 6 > data.Length)
                    {
                        _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, label data is incomplete");
                        break;
                    }
                    byte[] lblAddr = new byte[4];
                    Array.Copy(data, dataByteIndex, lblAddr, 0, 4);
                    dataByteIndex = dataByteIndex + 4;
                    byte labelDataLength = data[dataByteIndex];
                    dataByteIndex++;
                    int labelDataType = data[dataByteIndex];
                    dataByteIndex++;
                    // A length below 2 would mean a negative payload size, and a longer one must
                    // still fit in the frame.
                    if (labelDataLength < 2 || dataByteIndex + labelDataLength - 2 > data.Length)
                    {
                        _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, label data length-{labelDataLength} is wrong");
                        break;
                    }
                    byte[] dataArr = new byte[labelDataLength - 2];

                    Array.Copy(data, dataByteIndex, dataArr, 0, dataArr.Length);
                    dataByteIndex = dataByteIndex + dataArr.Length;

                    if(labelDataType == 0x01)
                    {
                        _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, a material msg");
                        PtlLabel label = this.GetLabel(lblAddr);
                        // Entries for addresses not in Gateway.Labels, or with fewer than 3
                        // payload bytes, are skipped and parsing moves on to the next entry.
                        if (label == null || dataArr.Length < 3)
                        {
                            _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, unknown label or incomplete material data");
                            continue;
                        }
                        completedJobs.Add(new Job()
                        {
                            BaseLabelAddressStr = label.Name,
                            BaseLabelAddress = lblAddr,
                            JobOrder = dataArr[0],
                            MaterialCount = (dataArr[1] << 8) + dataArr[2],//所需物料拣选数量
                        });
                    }
                    else if(labelDataType == 0x0A)
                    {
                        byte[] errorCode = dataArr;
                        _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, a error msg, error code :{errorCode}");

                        PtlLabel label = this.GetLabel(lblAddr);
                        if (label == null)
                        {
                            _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, unknown label");
                            continue;
                        }
                        // Set on the registered PtlLabel object itself, so the code stays on that
                        // label after the event.
                        label.ErrorCode = errorCode;
                        labelsWithError.Add(label);
                    }
                }
                // Each event is raised at most once per frame, and only with a non-empty list.
                if(completedJobs.Count > 0)
                {
                    if(JobCompletedEvent != null)
                    {
                        JobCompletedEvent(completedJobs);
                    }
                }
                if(labelsWithError.Count > 0)
                {
                    if(LabelErrorEvent != null)
                    {
                        LabelErrorEvent(labelsWithError);
                    }
                }
            }
            else if (originByte == 0x01)//触摸取消的反馈
            {
                _logger.LogDebug($"gateway info-{PTLUtils.Utils.ByteToString(data)}, not handle");
            }
            else
            {
                _logger.LogDebug($"on handle JitFrameHandle,unknown origin byte-{PTLUtils.Utils.ByteToString(originByte)}");
            }
            // Returns true for every origin, including skipped and truncated reports.
            return true;
        }

        /// <summary>
        /// Result byte at offset 9: 0x00 and 0x01 pass quietly and any other value is logged; the
        /// method returns true in every case.
        /// </summary>
        private bool InitResHandle(byte[] data)
        {
            byte resByte = data[CMDRESULTINDEX];
            byte reqDataLength = data[CMDRESULTINDEX + 1];//请求的数据长度

            List<string> labelAddrList = new List<string>();
            if(resByte == 0x00)
            {
                byte[] curLabel = new byte[4];
                // With requested length 2 or 4, a label count at offset 11 is followed by 4-byte
                // addresses from offset 12. The loop stops early when the frame is shorter than
                // the count implies; a count of 2 reads bytes 12-15 and 16-19.
                if ((reqDataLength == 0x02 || reqDataLength == 0x04) && data.Length > CMDRESULTINDEX + 2)
                {
                    int length = data[CMDRESULTINDEX + 2];//返回的标签数量
                    for (int i = 0; i < length && CMDRESULTINDEX + 3 + i * 4 + 4 <= data.Length; i++)
                    {
                        Array.Copy(data, CMDRESULTINDEX + 3 + i * 4, curLabel, 0, 4);
                        labelAddrList.Add(PTLUtils.Utils.ByteToString(curLabel));
                    }
                }
            }
            else if(resByte != 0x01)
            {
                _logger.LogDebug($"on handle InitResHandle,unknown result byte-{PTLUtils.Utils.ByteToString(resByte)}");
            }
            return true;
        }

        /// <summary>
        /// Like the LED and alarm handlers, it only logs result bytes other than 0x00 and 0x01 and
        /// always reports success.
        /// </summary>
        private bool JobResHandle(byte[] data)
        {
            byte resByte = data[CMDRESULTINDEX];

            if (resByte != 0x01 && resByte != 0x00)
            {
                _logger.LogDebug($"on handle JobResHandle,unknown result byte-{PTLUtils.Utils.ByteToString(resByte)}");
            }
            return true;
        }

        private bool LedResHandle(byte[] data)
        {

            byte resByte = data[CMDRESULTINDEX];

            if (resByte != 0x01 && resByte != 0x00)
            {
                _logger.LogDebug($"on handle LedResHandle,unknown result byte-{PTLUtils.Utils.ByteToString(resByte)}");
            }
            return true;
        }

        private bool AlarmResHandle(byte[] data)
        {
            byte resByte = data[CMDRESULTINDEX];
            if (resByte != 0x01 && resByte != 0x00)
            {
                _logger.LogDebug($"on handle AlarmResHandle,unknown result byte-{PTLUtils.Utils.ByteToString(resByte)}");
            }
            return true;
        }


        //缓存接收数据并进行处理
        private void _TcpClient_RecDataEvent(byte[] d)
        {
            lock (_MsgDataBufferLock)
            {
                _MsgDataBuffer.AddRange(d);
            }
        }

        #endregion


        #region Protocol Commands

        #region Tcp Connection

        /// <summary>
        /// The returned task completes with null on success, or with an Errors holding the message
        /// of the exception Start returned.
        /// </summary>
        public System.Threading.Tasks.Task<Errors> Connect()
        {
            if (!_HandleBufDataThreadFlag)
            {
                //Disconnect stopped the buffer thread: start it again
                _HandleBufDataThread.Join();
                _HandleBufDataThreadFlag = true;
                _HandleBufDataThread = new System.Threading.Thread(HandleBufData);
                _HandleBufDataThread.IsBackground = true;
                _HandleBufDataThread.Start();
            }
            return System.Threading.Tasks.Task.Run<Errors>(() =>
            {
                Exception err = this._TcpClient.Start();
                Errors ret = null;
                if (err != null)
                {
                    ret = new Errors(err.Message);
                }
                return ret;
            });
        }

        /// <summary>
        /// Clears the loop flag before stopping the client; bytes still buffered are kept for the
        /// thread the next Connect starts. An exception from Stop is returned as Errors, not
        /// thrown.
        /// </summary>
        public Errors Disconnect()
        {
            Errors errors = null;
            try
            {
                _HandleBufDataThreadFlag = false;
                this._TcpClient.Stop();
            }
            catch (Exception ex)
            {
                errors = new Errors(ex.Message);
            }
            return errors;
        }

        #endregion

        #region PTL Commands

        /// <summary>
        /// 初始化地址
        /// </summary>
        /// <returns></returns>
        public Errors InitLabel(List<PtlLabel> labels)
        {
            // Keys ignore case, so later commands find a label whatever the case of labelName.
            Dictionary<string, PtlLabel> gatewayLabels = new Dictionary<string, PtlLabel>(StringComparer.OrdinalIgnoreCase);

            List<byte> _data = new List<byte>();
            // Null only for an empty Ip; a malformed Ip throws from GetIpAddress instead.
            byte[] _gateWayAddr = this.Gateway.GetIpAddress();

            if(_gateWayAddr == null)
            {
                return new Errors("Gateway IP not found");
            }

            // Placeholders: Prodata overwrites these two bytes with the frame length.
            _data.Add(0x00);//Source gateway address
            _data.Add(0x00);
            _data.AddRange(_gateWayAddr);//Target gateway address
            _data.Add(CMDCODEINIT);//Command Code-Init
            //有几个写标签
            _data.Add(Convert.ToByte(labels.Count));
            for (int i = 0; i < labels.Count; i++)
            {
                _data.AddRange(labels[i].Address);
                // Throws on two labels with the same trimmed name, ignoring case; the old registry
                // then stays in place, because it is replaced only after the loop.
                gatewayLabels.Add(labels[i].Name.Trim(), labels[i]);
            }
            // Replaces the whole registry, dropping labels registered by earlier calls.
            this.Gateway.Labels = gatewayLabels;
            this._TcpClient.SendMessage(Prodata(_data));
            // The gateway's reply is handled later by the buffer thread; this method returns null
            // without waiting for the reply or checking it.
            System.Threading.Thread.Sleep(ST);
            return null;
        }

        /// <summary>
        /// 获取主机上所有网关
        /// </summary>
        /// <returns></returns>
        public List<PtlGateway> GetAllGateway()
        {
            return null;
        }

        public Errors SetMaterial(string labelName, List<Job> jobs)
        {
            labelName = labelName.Trim();
            List<byte> _data = new List<byte>();
            byte[] _gateWayAddr = this.Gateway.GetIpAddress();

            if (_gateWayAddr == null)
            {
                return new Errors("Gateway IP not found");
            }

            _data.Add(0x00);//Source gateway address
            _data.Add(0x00);
            _data.AddRange(_gateWayAddr);
            _data.Add(CMDCODEDOWNMATERIAL);//Command Code-SetMaterial
            //Target label address
            _data.Add(0x01);
            // The label must already be in Gateway.Labels; otherwise an Errors is returned and
            // nothing is sent.
            if (this.Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel lab = this.Gateway.Labels[labelName];
                _data.AddRange(lab.Address);
            }
            else
            {
                return new Errors($"Label {labelName} not found");
            }
            // One byte counts 3 bytes per job, so 86 or more jobs (258) make Convert.ToByte throw.
            _data.Add(Convert.ToByte(3 * jobs.Count));
            _data.Add(0x01);
            for (int i = 0; i < jobs.Count; i++)
            {
                _data.Add(Convert.ToByte(jobs[i].JobOrder));
                // Example: MaterialCount 300 is sent as 01 2C; the masks drop bits above 16. A
                // JobOrder above 255 throws.
                _data.Add(Convert.ToByte((jobs[i].MaterialCount & 0xFF00) >> 8));
                _data.Add(Convert.ToByte(jobs[i].MaterialCount & 0x00FF));
            }
            this._TcpClient.SendMessage(Prodata(_data));
            System.Threading.Thread.Sleep(ST);
            return null;
        }

        public Errors LedControl(string labelName, int lightOrder, int status)
        {
            labelName = labelName.Trim();
            List<byte> _data = new List<byte>();
            byte[] _gateWayAddr = this.Gateway.GetIpAddress();
            if (_gateWayAddr == null)
            {
                return new Errors("Gateway IP not found");
            }
            _data.Add(0x00);//Source gateway address
            _data.Add(0x00);
            _data.AddRange(_gateWayAddr);
            _data.Add(CMDCODELED);//Command Code-LedControl
            //Target label address
            _data.Add(0x01);
            if (this.Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel lab = this.Gateway.Labels[labelName];
                _data.AddRange(lab.Address);
            }
            else
            {
                return new Errors($"Label {labelName} not found");
            }
            // lightOrder and status are sent as single bytes, so values outside 0-255 throw
            // OverflowException.
            _data.Add(0x02);
            _data.Add(0x00);
            _data.Add(Convert.ToByte(lightOrder));
            _data.Add(Convert.ToByte(status));
            this._TcpClient.SendMessage(Prodata(_data));
            System.Threading.Thread.Sleep(ST);
            return null;
        }

        public Errors AlarmControl(string labelName, int status)
        {
            labelName = labelName.Trim();
            List<byte> _data = new List<byte>();
            byte[] _gateWayAddr = this.Gateway.GetIpAddress();
            if (_gateWayAddr == null)
            {
                return new Errors("Gateway IP not found");
            }
            _data.Add(0x00);//Source gateway address
            _data.Add(0x00);
            _data.AddRange(_gateWayAddr);
            _data.Add(CMDCODEALARM);//Command Code-AlarmControl

            //Target label address
            _data.Add(0x01);
            if (this.Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel lab = this.Gateway.Labels[labelName];
                _data.AddRange(lab.Address);
            }
            else
            {
                return new Errors($"Label {labelName} not found");
            }
            // Same layout as LedControl, with 0x00 where the light order goes.
            _data.Add(0x02);
            _data.Add(0x00);
            _data.Add(0x00);
            _data.Add(Convert.ToByte(status));
            this._TcpClient.SendMessage(Prodata(_data));
            System.Threading.Thread.Sleep(ST);
            return null;
        }

        /// <summary>
        /// Uses the same command code as SetMaterial but the marker 0x03, and counts 7 bytes per
        /// job: the order byte plus the bytes from GetDataToShow.
        /// </summary>
        public Errors ShowControl(string labelName, List<Job> jobs)
        {
            labelName = labelName.Trim();
            List<byte> _data = new List<byte>();
            byte[] _gateWayAddr = this.Gateway.GetIpAddress();
            if (_gateWayAddr == null)
            {
                return new Errors("Gateway IP not found");
            }
            _data.Add(0x00);//Source gateway address
            _data.Add(0x00);
            _data.AddRange(_gateWayAddr);
            _data.Add(CMDCODEDOWNMATERIAL);//Command Code-SetMaterial
            //Target label address
            _data.Add(0x01);
            if (this.Gateway.Labels.ContainsKey(labelName))
            {
                PtlLabel lab = this.Gateway.Labels[labelName];
                _data.AddRange(lab.Address);
            }
            else
            {
                return new Errors($"Label {labelName} not found");
            }
            // 37 or more jobs (259) overflow the byte and throw; the count does not check how many
            // bytes GetDataToShow returns.
            _data.Add(Convert.ToByte(7 * jobs.Count));
            _data.Add(0x03);
            foreach (Job item in jobs)
            {
                _data.Add(Convert.ToByte(item.JobOrder));
                _data.AddRange(item.GetDataToShow());
            }
            this._TcpClient.SendMessage(Prodata(_data));
            System.Threading.Thread.Sleep(ST);
            return null;
        }

        //根据ptl协议组成完整的数据包
        private byte[] Prodata(List<byte> data)
        {
            data.Insert(0, HEAD);
            data.Add(TAIL);
            data[1] = Convert.ToByte(((data.Count - 2) & 0xFF00) >> 8);
            data[2] = Convert.ToByte((data.Count - 2) & 0x00FF);

            return data.ToArray();
        }


        #endregion

        /// <summary>
        /// Scans Gateway.Labels in order and returns the first label whose address matches in its
        /// first four bytes, or null when none does; both arrays need at least four bytes.
        /// </summary>
        private PtlLabel GetLabel(byte[] addr)
        {
            foreach (KeyValuePair<string, PtlLabel> label in this.Gateway.Labels)
            {
                if (addr[0] == label.Value.Address[0]
                    && addr[1] == label.Value.Address[1]
                    && addr[2] == label.Value.Address[2]
                    && addr[3] == label.Value.Address[3])
                {
                    return label.Value;
                }
            }
            return null;
        }

        #endregion
    }

}

namespace SenSor_App
{
    /// <summary>
    /// 发送给设备的命令帧
    /// </summary>
    public class CmdItem
    {
        /// <summary>
        /// 采集AD数据指令0x23：第3-6字节为设备号(SendCmdSingle填写)，第11、12字节为包号(SetADcmd填写)；每次取得一个新帧
        /// </summary>
        public byte[] CmdADPacket
        {
            get { return new byte[] { 0xa5, 0xa5, 0x23, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x04, 0x00, 0x00, 0x00, 0x00, 0xFF, 0x5a, 0x5a }; }
        }
    }
}

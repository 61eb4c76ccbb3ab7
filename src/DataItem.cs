using System.Net.Sockets;

namespace SenSor_App
{
    /// <summary>
    /// 一个已连接的设备(探头)，保存在 htClient 中
    /// </summary>
    public class DataItem
    {
        public string strIP;
        public string strPort;
        public string strAddress;
        public Socket socket;
        public byte[] SingleBuffer;
        public byte[] byteDeviceID;
        public int intDeviceID;
        public int datalength;
        public byte[] byteAllData;
        public int currentsendbulk;
        public bool isSendDataToServer;
        public bool isChoosed;
        public int uploadGroup;
        public byte[] byteTimeStamp;
        public double Longitude;
        public double Latitude;
        public bool cap_start;
        public bool ToServer;
    }
}

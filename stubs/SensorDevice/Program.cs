// 替身(stand-in)：代替一个真实的声学传感器探头(硬件)，不是 SenSor_App 程序的一部分。
// 用法: dotnet run --project stubs/SensorDevice -- <程序的IPv4地址> <探头ID> <延迟(采样点)>
// 连接程序的8085端口，发送身份帧，回答0x25(定时采样)和0x23(上传数据包)命令。
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

const int sampleCount = 300000; //300000个16位采样点，共600000字节
const int maxDelay = 1000;      //延迟的范围 -1000..1000 个采样点

string ip = args[0];
int id = int.Parse(args[1]);
int delay = int.Parse(args[2]);
byte[] idBytes = { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
byte[] recording = null;

using TcpClient client = new TcpClient(ip, 8085);
NetworkStream stream = client.GetStream();
Send(Frame(0xFF, 16), "0xFF 身份认证");

byte[] cmd = new byte[16];
int prev = 0, b;
while ((b = stream.ReadByte()) >= 0)
{
    //帧以 a5 a5 开头；单独的 0x01 是程序的链路检查，不用回答
    if (prev != 0xa5 || b != 0xa5)
    {
        prev = b;
        continue;
    }
    prev = 0;
    cmd[0] = cmd[1] = 0xa5;
    stream.ReadExactly(cmd, 2, 14);

    if (cmd[2] == 0x25)
    {
        int hour = cmd[9], minute = cmd[10];
        Console.WriteLine($"收到 0x25 定时采样 {hour:D2}:{minute:D2}");
        byte[] answer = Frame(0x25, 16);
        answer[9] = 0x55;
        Send(answer, "0x25 设定成功");
        _ = Task.Run(() =>
        {
            while (DateTime.Now.Hour != hour || DateTime.Now.Minute != minute)
                Thread.Sleep(1000);
            byte[] sampling = Frame(0x22, 16);
            sampling[9] = 0xAA;
            Send(sampling, "0x22 采样中");
            recording = Record();
            Thread.Sleep(3000);
            sampling[9] = 0x55;
            Send(sampling, "0x22 采样结束");
        });
    }
    else if (cmd[2] == 0x23)
    {
        int number = cmd[11] * 256 + cmd[12];
        Console.WriteLine($"收到 0x23 请求第{number}包");
        byte[] packet = Frame(0x23, 1009);
        Array.Copy(recording, number * 1000, packet, 7, 1000);
        Send(packet, $"0x23 第{number}包");
    }
    else
        Console.WriteLine($"收到 0x{cmd[2]:X2}");
}
Console.WriteLine("连接已关闭");

byte[] Frame(byte command, int length)
{
    byte[] frame = new byte[length];
    frame[0] = frame[1] = 0xa5;
    frame[2] = command;
    idBytes.CopyTo(frame, 3);
    frame[length - 2] = frame[length - 1] = 0x5a;
    return frame;
}

void Send(byte[] frame, string what)
{
    lock (stream)
        stream.Write(frame, 0, frame.Length);
    Console.WriteLine("发送 " + what);
}

//录音：所有替身相同的漏点噪声(固定种子)延迟 delay 个采样点，加上自身较弱的噪声；16位，高字节在前
byte[] Record()
{
    Random leak = new Random(1);
    Random own = new Random();
    double[] leakNoise = new double[sampleCount + 2 * maxDelay];
    for (int i = 0; i < leakNoise.Length; i++)
        leakNoise[i] = leak.NextDouble() - 0.5;
    byte[] data = new byte[2 * sampleCount];
    for (int n = 0; n < sampleCount; n++)
    {
        int value = 32768 + (int)(12000 * leakNoise[n + maxDelay - delay] + 4000 * (own.NextDouble() - 0.5));
        data[2 * n] = (byte)(value >> 8);
        data[2 * n + 1] = (byte)value;
    }
    return data;
}

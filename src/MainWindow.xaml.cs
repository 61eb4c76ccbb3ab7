/*
 * Runs a TCP server on the machine's first IPv4 address, port 8085, and keeps one DataItem per
 * connected device in htClient, keyed by the remote endpoint string. Asynchronous accept and
 * receive callbacks sort each incoming frame by its third byte, register device IDs, and pull a
 * 600000-byte capture from each device one packet at a time, asking for the next packet after each
 * one arrives. Button handlers and DispatcherTimers drive the device search, the choice of two
 * devices through the combo boxes, the sampling command and the progress text. Once two chosen
 * devices finish uploading, the analysis button normalizes both captures, cross-correlates them
 * and turns the peak offset into a distance reading. htClient is shared between socket callback
 * threads and the UI thread, and every loop over it, insertion and removal takes lock(htClient).
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Windows;
using System.Windows.Controls;     
using System.Windows.Data;
using System.Windows.Media;       
using System.Windows.Media.TextFormatting;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Threading;
using System.Configuration;
using MyClassLibrary;
 

namespace SenSor_App
{
    /*
     * 监听模式是监听来自同一局域网的设备的连接请求
     * 采集数据指令是0x22，
     * 设定关闭间隔时间是0x26
     * 设定采集和关闭时长是0x28
     * 设定服务器IP是0x29
     * 采集AD数据指令是0x23
     */
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Report window built by Report_Click from the most recent analysis arrays.
        /// </summary>
        analyse newWindow;
        /// <summary>
        /// Source of the AD packet request template; SetADcmd writes the packet number into bytes
        /// 11 and 12 of the array that CmdADPacket returns.
        /// </summary>
        CmdItem cmdItem = new CmdItem(); // 用于发送命令
        /// <summary>
        /// Binding source for the offset slider and the status text box, both wired in the
        /// constructor; handlers move the slider and show progress by setting its Slider and
        /// Cap_text properties.
        /// </summary>
        View_model pro_model = new View_model();
        /// <summary>
        /// Replaced by Unitary's output when an analysis runs, then handed to the report window
        /// together with result.
        /// </summary>
        double[] A_data = new double[300000];
        double[] B_data = new double[300000];
        /// <summary>
        /// Cross-correlation output of the last analysis. It is null until one succeeds, and
        /// Report_Offset stays disabled until then.
        /// </summary>
        double[] result;
        /// <summary>
        /// Maps the "ip:port" string of each accepted connection to its DataItem. Socket callback
        /// threads and the UI thread both read and change it.
        /// </summary>
        Hashtable htClient = new Hashtable();
        /// <summary>
        /// Shared counter for ProgressBar_show and getdata_show; each handler counts it up to 95
        /// and then sets it back to 0.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Counts the one-second ticks of the search timer; the search ends on the 50th tick.
        /// </summary>
        private int search_seconds;

        Socket ServerSocket;   
        /// <summary>
        /// 600 packets of 1000 payload bytes each (frame bytes 7 through 1006) make these 600000
        /// bytes, which OnReceive's length check tests for.
        /// </summary>
        const int g_datafulllength = 600000;//数据字节长度
        const int g_totalPackageCount = 600;//数据包总个数
        /// <summary>
        /// Size of each client's receive buffer, large enough for a full 1007-byte data frame.
        /// </summary>
        const int perPackageLength = 2000;//单个包的客户端最大缓存
        /// <summary>
        /// 主窗口 构造函数
        /// </summary>

        public MainWindow()
        {
            InitializeComponent();

            // The two bindings below set their own Source to pro_model, so they do not depend on
            // this DataContext.
            DataContext = new ViewModel.MainWindowViewModel();
            // At startup only the open button can be clicked; capture, analysis, report and both
            // combo boxes wait until a device search and a device choice have been made.
            Open_Server.IsEnabled = true;//起始时开启设备开启按钮
            cap_btn.IsEnabled = false;//起始时关闭采集数据按钮
            btn_analyse.IsEnabled = false;//起始时关闭开始分析按钮
           Report_Offset.IsEnabled = false;
           ComboBox_right.IsEnabled = false;
           ComboBox_left.IsEnabled = false;
            // Every 3 seconds check_status counts the devices whose cap_start or ToServer flags
            // are set and starts the matching progress display.
            DispatcherTimer statustimerdis = new DispatcherTimer();
            statustimerdis.Tick += new EventHandler(check_status);
            statustimerdis.Interval = TimeSpan.FromSeconds(3d);
            statustimerdis.Start(); 

            // 这里是 WPF 中 属性绑定的 重要思想 也是 WPF 与 winForm 在这一点上的 区别；
            // 注意，绑定方式，是绑定的 视图模型类；


            Binding slider = new Binding();   //创建一个绑定
            // Slider_offset's Value follows pro_model.Slider, so btn_analyse_Click moves the
            // slider just by setting that property.
            slider.Source = pro_model;   //绑定到对象
            slider.Path = new PropertyPath("Slider");   //绑定到属性
            BindingOperations.SetBinding(Slider_offset, Slider.ValueProperty, slider);   //将Binding对象及其绑定条件绑定到 Slider_offset组件上

            Binding cap = new Binding();   //创建一个绑定
            cap.Source = pro_model;   //绑定到对象
            cap.Path = new PropertyPath("Cap_text");   //绑定到属性
            // textBox1 shows Cap_text, which the sampling and upload progress handlers rewrite as
            // percentages.
            BindingOperations.SetBinding(textBox1, TextBox.TextProperty, cap);

            pro_model.Cap_text = "立即采样";


            // If Get_local_IP returns "NOIP", IPAddress.Parse throws inside Build_Tcp_Server, and
            // the failure text is added to ListBox_ID instead of the success text.
            Build_Tcp_Server(Get_local_IP(), 8085, 100);
            // Starts the 180-second timer that probes every device socket and removes the ones
            // that fail.
            check_Socket_StartTime();
        }

        //打开设备
        private void Open_Server_Btn_Click(object sender, RoutedEventArgs e)
        {          
            // No command goes out here: devices connect on their own, and this click only clears
            // the list and starts the timers that wait for them and then publish what arrived.
            Open_Server.IsEnabled = false;
            cap_btn.IsEnabled = false; //设备没有确定建立，采集按钮为不可点击
            btn_analyse.IsEnabled = false; //设备没有确定建立，分析按钮为不可点击
            ListBox_ID.Items.Clear();//使得设备号重新开始

           
            
            // Add_AB first runs 60 seconds after the click and keeps running every 60 seconds
            // until it sees at least two entries in htClient.
            DispatcherTimer ADDABtimerdis = new DispatcherTimer();
            ADDABtimerdis.Tick += new EventHandler(Add_AB);
            ADDABtimerdis.Interval = TimeSpan.FromSeconds(60d);
            ADDABtimerdis.Start(); 

           // Reset so that a new search always runs a full 50 ticks, even if an earlier search was
           // cut short.
           search_seconds = 0;
          DispatcherTimer enablebtn = new DispatcherTimer();
          enablebtn.Tick += new EventHandler(enable_Open_Server);
          enablebtn.Interval = TimeSpan.FromSeconds(1d);
          enablebtn.Start(); 
       }
        //Open server button 的响应函数
        private void enable_Open_Server(object sender, EventArgs e)
        {
            try
            {
                // Ticks 1 to 49 only animate the button text; tick 50 ends the search and lists
                // the devices.
                search_seconds++;
                if (search_seconds >= 50)
                {
                    cap_btn.IsEnabled = true;
                    btn_analyse.IsEnabled = true;
                    Open_Server.Content = "查找设备";
                    search_seconds = 0;

                    // sender is the timer created by this click, so stopping it and removing the
                    // handler ends this search only.
                    DispatcherTimer timer = (DispatcherTimer)sender;
                    timer.Stop();
                    timer.Tick -= new EventHandler(enable_Open_Server);
                    ListBox_ID.Items.Clear();//使得设备号重新开始
                    // Letters follow the Hashtable's enumeration order, which is not insertion
                    // order. The letter also advances for entries whose ID is still 0, so with IDs
                    // 5, 0 and 7 the list shows A and C. Add_AB and check_ComboBox_left number the
                    // entries in the same order, which keeps the letters in line as long as the
                    // table does not change in between.
                    char letter = 'A';
                    lock (htClient)
                    foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                    {
                        DataItem dataItemTemp = (DataItem)de1.Value;
                        
                        //如果其中含有0号设备，就剔除
                        if (dataItemTemp.intDeviceID != 0)
                            AddAddress(letter + "探头(ID" + dataItemTemp.intDeviceID + ")");
                        letter++;
                        // Every entry's upload counters go back to zero, so a partial upload from
                        // before the search starts again from packet 0.
                        dataItemTemp.datalength = 0;
                        dataItemTemp.currentsendbulk = 0;
                        dataItemTemp.isSendDataToServer = false;

                    }
                    Open_Server.IsEnabled = true;// 采集完毕后可以点击

                }
                else
                {
                    // Dot count follows search_seconds modulo 3: tick 1 shows one dot, 2 shows
                    // two, 3 shows three, and 4 starts again at one.
                    if (search_seconds % 3 == 1)
                        Open_Server.Content = "正在搜索.";
                    if (search_seconds % 3 == 2)
                        Open_Server.Content = "正在搜索..";
                    if (search_seconds % 3 == 0)
                        Open_Server.Content = "正在搜索...";
                }


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }
        //采集数据
        private void btn_Nowcap_Click(object sender, RoutedEventArgs e)
        {               
             string read_cap;
             // "0" schedules sampling four minutes from now, "1" uses the configured hours and
             // minutes, and any other value leaves the template's own bytes 9 and 10 in place.
             read_cap = ConfigurationManager.AppSettings["Cap_choose"];

             byte[] cmd = { 0xa5, 0xa5, 0x25, 0xFF, 0xFF, 0xFF, 0xFF, 0x01, 0x04, 0x0A, 0x1E, 0x00, 0x00, 0xFF, 0x5a, 0x5a };

             if (read_cap == "0")
             {
                 // The two tests exclude each other. At 14:57 the minute becomes 57 + 4 = 61, so
                 // the second branch sends hour 15 and minute 1; at 23:58 it sends hour (23 + 1) %
                 // 24 = 0 and minute 2.
                 if (DateTime.Now.Minute + 4 <= 59)
                 {
                     cmd[9] = Convert.ToByte(DateTime.Now.Hour);
                     cmd[10] = Convert.ToByte(DateTime.Now.Minute + 4);
                 }

                 if (DateTime.Now.Minute + 4 > 59)
                 {
                     cmd[9] = Convert.ToByte((DateTime.Now.Hour + 1) % 24);
                     cmd[10] = Convert.ToByte(DateTime.Now.Minute + 4 - 60);
                }
             }

             if (read_cap == "1")
             {
                 string hour = ConfigurationManager.AppSettings["hours"];
                 string minute =  ConfigurationManager.AppSettings["minutes"];
                 // Both settings must be integer strings from 0 to 255, because Convert.ToByte
                 // throws on anything else, and this happens before the try block below.
                 cmd[9] = Convert.ToByte(hour);
                 cmd[10] = Convert.ToByte(minute);
             }
             
         
            try
            {
                // Each chosen device gets its own clone because SendCmdSingle writes the device ID
                // into bytes 3 to 6 in place, and the asynchronous send of one device may still be
                // reading the array when the next device's ID would be written.
                lock (htClient)
                foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                {
                    DataItem dataItemTemp = (DataItem)de1.Value;
                    if(dataItemTemp.isChoosed == true)
                    SendCmdSingle((byte[])cmd.Clone(), dataItemTemp.byteDeviceID,dataItemTemp.socket);
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        private void btn_analyse_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while the analysis runs and enabled again at the end, whether the analysis
            // succeeds or fails.
            btn_analyse.IsEnabled = false;
            // Room for 100 device IDs; a larger table makes the indexing throw, which the catch
            // below reports as a failed analysis.
            int[] DeviceID_array = new int[100];
            
            try
            {       //重新排列数据，排序方式按照设备id递增方式
                    // The first pass records the IDs in enumeration order. The second pass keeps,
                    // for each of those IDs, the entries that have a non-zero ID, hold data and
                    // are chosen, so dataitem ends up in enumeration order.
                    int j = 0;
                    lock (htClient)
                    foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                    {
                        DataItem dataItemTemp = (DataItem)de1.Value;
                        DeviceID_array[j++] = dataItemTemp.intDeviceID;
                    }
                    DataItem[] dataitem = new DataItem[j];

                    for (int ii = 0, jj = 0; ii < j; ii++)
                    {
                        lock (htClient)
                        foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                        {
                            DataItem dataItemTemp = (DataItem)de1.Value;
                            if (DeviceID_array[ii] == dataItemTemp.intDeviceID && DeviceID_array[ii] != 0 && dataItemTemp.byteAllData != null && dataItemTemp.isChoosed == true)
                            {
                                dataitem[jj] = dataItemTemp;
                                jj++;
                            }
                        }

                    }

                // The first two qualifying devices become A and B. With fewer than two,
                // dataitem[1] is null, the access throws, and the user sees the failure message.
                A_data = Unitary(dataitem[0].byteAllData);
                B_data = Unitary(dataitem[1].byteAllData);
                result = getAnalyzeData(A_data,B_data);
                // OffSet is a shift in samples between the two captures; its sign picks the side
                // shown below.
                int OffSet = g_OffSet(result);

                string gc_length = ConfigurationManager.AppSettings["gc_length"];
                // gc_length must be an integer string, or Convert.ToInt32 throws into the failure
                // path.
                int len = Convert.ToInt32(gc_length);

                BitmapImage image1 = new BitmapImage();
                image1.BeginInit();
                // Below -10 shows the left image, above 10 the right image, and -10 to 10
                // inclusive the centre image; the label colour below uses the same three ranges.
                if (OffSet < -10)
                    image1.UriSource = new Uri("/Skin/left1.png", UriKind.Relative);
                else
                    if (OffSet > 10)
                    image1.UriSource = new Uri("/Skin/right1.png", UriKind.Relative);
                    else
                        image1.UriSource = new Uri("/Skin/center1.png", UriKind.Relative);
                image1.EndInit();
                // The handler already runs on the UI thread, so this only queues the label, image
                // and slider updates on the dispatcher instead of running them at once.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (OffSet < -10)
                        off_set_Label.Foreground = Brushes.Red;
                    else
                        if (OffSet > 10)
                        off_set_Label.Foreground = Brushes.Yellow;
                        else
                            off_set_Label.Foreground = Brushes.Green;

                    image.Source = image1;
                    // Integer division truncates toward zero. With OffSet 50 the slider goes to
                    // 510; with OffSet -7 it goes to 500 + (-1) = 499.
                    pro_model.Slider = 500 + OffSet / 5;
                    // With gc_length 1000 and OffSet -50, the text reads 1000 / 2 - (-10) = 510
                    // metres.
                    off_set_Label.Content = "漏点距离A探头(" + (len / 2 - OffSet / 5) + ")米";
                    Report_Offset.IsEnabled = true;

                }));
                System.Windows.MessageBox.Show("漏点分析结束");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "---" + DateTime.Now.ToLongTimeString() + "出错信息：\n");
                System.Windows.MessageBox.Show("漏点分析失败");
            }
            btn_analyse.IsEnabled = true;
        }

        private void Report_Click(object sender, RoutedEventArgs e)
        {
            
            // Passes the arrays of the last analysis; opening the report again without a new
            // analysis shows the same data.
            newWindow = new analyse(A_data, B_data, result);
            
            newWindow.ShowDialog();
            
           
        }
        private void btn_set_Click(object sender, RoutedEventArgs e)
        {
            //窗口2 
            peizhi w2 = new peizhi(); 
            //显示窗口2 
            w2.ShowDialog();
        }
        /// <summary>
        /// Returns the first InterNetwork (IPv4) address in this host's DNS entry, or "NOIP" if
        /// there is none or the lookup throws. On a machine with several adapters, the order of
        /// AddressList decides which address the server binds to.
        /// </summary>
        private string Get_local_IP()
        {
            try
            {
                string host_name = Dns.GetHostName();
                IPHostEntry ip_hostaddr = Dns.GetHostEntry(host_name);
                //本机IP存放在ip_hostaddr的AddressList中，包括所有的IPv4 和 IPv6 的 Address
                //所以这里我们增加条件判断获取IPv4 地址
                for (int i = 0; i < ip_hostaddr.AddressList.Length; i++)
                {
                    if (ip_hostaddr.AddressList[i].AddressFamily.ToString() == "InterNetwork")
                    {
                        string localIP = ip_hostaddr.AddressList[i].ToString();
                        return localIP;
                    }
                }
                return "NOIP";
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return "NOIP";
            }

        }//获得本机的IP
        public void Build_Tcp_Server(String IP, int Port, Int16 listen_sum)
        {
            try
            {
                // Only an IPv4 stream socket is created, which matches the IPv4 address from
                // Get_local_IP. The backlog of listen_sum, 100 here, limits connections that are
                // waiting to be accepted, not the number of devices.
                ServerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint serverIp = new IPEndPoint(IPAddress.Parse(IP), Port);
                ServerSocket.Bind(serverIp);
                ServerSocket.Listen(listen_sum);
                //异步开启ClientSocket对OnAccept等待连接，可接受多个连接
                ServerSocket.BeginAccept(new AsyncCallback(OnAccept), ServerSocket);
                // Added through the dispatcher like every ListBox_ID entry, so it appears even
                // when called off the UI thread.
                AddAddress("Tcp服务端口建立成功");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "---" + DateTime.Now.ToLongTimeString() + "出错信息：\n");
                AddAddress("Tcp服务端口建立失败");
            }

        }//监听tcp收到的连接请求
        /// <summary>
        /// Runs on a thread-pool thread for each accepted connection. Accepting again right after
        /// EndAccept keeps new connections coming in even when the rest of this method throws.
        /// </summary>
        public void OnAccept(IAsyncResult ar)
        {
            try
            {
                //且让ServerSocket重新开始对OnAccept等待连接，为下一个连接做准备

                
                Socket ClientSocket = ServerSocket.EndAccept(ar);
                ServerSocket.BeginAccept(new AsyncCallback(OnAccept), ServerSocket);
                string clientIP = ((IPEndPoint)ClientSocket.RemoteEndPoint).Address.ToString();
                string clientPort = ((IPEndPoint)ClientSocket.RemoteEndPoint).Port.ToString();
                string clientAddr = ClientSocket.RemoteEndPoint.ToString();

                // Only an unknown endpoint gets an entry and a receive loop; if the key already
                // exists, nothing is registered for this socket.
                lock (htClient)
                if (!htClient.ContainsKey(clientAddr))
                {
                    // intDeviceID 0 marks a connection whose device has not identified itself yet;
                    // the 0xFF frame in OnReceive sets the real ID.
                    DataItem dataItem = new DataItem(); //类内变量一定要实时分配,反复更新
                    dataItem.strIP = clientIP;
                    dataItem.strPort = clientPort;
                    dataItem.socket = ClientSocket;
                    dataItem.SingleBuffer = new byte[perPackageLength];

                    dataItem.strAddress = clientAddr;
                    dataItem.byteDeviceID = new byte[4];
                    dataItem.intDeviceID = 0;
                    dataItem.datalength = 0;
                    // The full capture buffer is allocated up front, so OnReceive can copy each
                    // packet at datalength without growing the array.
                    dataItem.byteAllData = new byte[g_datafulllength];

                    dataItem.currentsendbulk = 0;
                    dataItem.isSendDataToServer = false;
                    dataItem.isChoosed = false;
                    dataItem.uploadGroup = 0;
                    dataItem.byteTimeStamp = new byte[6];
                    dataItem.Longitude = 0;
                    dataItem.Latitude = 0;
                    htClient.Add(clientAddr, dataItem);
                    Console.WriteLine(DateTime.Now.ToString() + "收到客户端" + clientAddr + "的连接请求\n");

                    //开始接收客户端传输的数据
                    dataItem.socket.BeginReceive(dataItem.SingleBuffer, 0, dataItem.SingleBuffer.Length, SocketFlags.None,
                            new AsyncCallback(OnReceive), dataItem.socket);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + "---" + DateTime.Now.ToLongTimeString() + "出错信息：\n");
            }

        }//如果收到了客户端的连接请求，则接听并且开启接收客户端传输的数据OnReceive(IAsyncResult ar)

        /// <summary>
        /// One call handles one completed receive. The BeginReceive at the end arms the next one,
        /// so each connection has at most one pending receive, and an exception outside the inner
        /// try skips that step and ends the chain for that socket.
        /// </summary>
        private void OnReceive(IAsyncResult ar)
        {
            Byte[] deviceID = new byte[4];
            int deviceIDIntTemp = 0;
            string receiveDataString = "";
            try
            {
                Socket ClientSocket = (Socket)ar.AsyncState;
                string clientIP = ((IPEndPoint)ClientSocket.RemoteEndPoint).Address.ToString();
                string clientPort = ((IPEndPoint)ClientSocket.RemoteEndPoint).Port.ToString();
                string clientAddr = ClientSocket.RemoteEndPoint.ToString();
                // This lookup takes no lock. If the entry was removed by check_Socket or replaced
                // on reconnect, dataItemTemp is null and the outer catch ends this chain.
                DataItem dataItemTemp = (DataItem)htClient[clientAddr];
                // The byte count of this read. Zero means the peer closed its side, which the
                // branch below handles.
                int iRx = ClientSocket.EndReceive(ar);
                if (iRx > 0)//takesnap
                {
                    try
                    {

                    //分析接收的数据
                    string receiveDataHexStr = byteToHexStr(dataItemTemp.SingleBuffer);

                    string nowPackageString = receiveDataHexStr.Substring(0, iRx * 2); //从ascii码换成十六进制码，则长度增加2倍

                    receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "从硬件" + clientAddr + "设备号--"
                            + dataItemTemp.intDeviceID + "接收到的数据长度是" + iRx + "数据是" + nowPackageString + "\n";
                    Console.WriteLine(receiveDataString);

                    //对不同的数据做出相应的动作
                    switch (dataItemTemp.SingleBuffer[2]) //取第二个字节，判断是采集命令，还是数据包命令
                    {

                        case 0x22: //直接采集命令控制
                            if (dataItemTemp.SingleBuffer[9] == 0xAA)//0xAA采样中，0x55采样结束；
                            {
                                receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                            + dataItemTemp.intDeviceID + "--AD采样开始\n";
                            }
                            else
                                if (dataItemTemp.SingleBuffer[9] == 0x55)
                                {
                                    // Setting this flag makes the end of this method send
                                    // SetADcmd(0), the request for the first packet, so the upload
                                    // begins as soon as the device reports that sampling has
                                    // ended.
                                    dataItemTemp.isSendDataToServer = true;//开始采集AD数据上传到指定服务器
                                    // check_status counts ToServer; once two devices have it set,
                                    // Check_cap_end clears it and starts the upload progress
                                    // display.
                                    dataItemTemp.ToServer = true;
                                    dataItemTemp.datalength = 0;
                                    dataItemTemp.currentsendbulk = 0;
                                    receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--" + dataItemTemp.intDeviceID + "--AD采样结束\n";
                                   // "hh" is the 12-hour clock, so 14:05 shows as 02:05.
                                   Add_cap_status(System.DateTime.Now.ToString( "hh:mm:ss")  + ","+ dataItemTemp.intDeviceID + "号传感器");
                                   Add_cap_status("采样结束，请等待大约3分钟的数据上传");
                                }

                            Console.WriteLine(receiveDataString);
                            break;

                        case 0x25: //控制采集命令
                            // Cap_choose is read again here, so changing the setting between
                            // sending the command and getting the reply changes which message
                            // shows. Only the "0" branch sets cap_start, which is what starts the
                            // sampling progress display.
                            if (dataItemTemp.SingleBuffer[9] == 0x55)
                            {
                                string read_cap_gps;
                                read_cap_gps = ConfigurationManager.AppSettings["Cap_choose"];
                                if (read_cap_gps == "0")
                                {
                                    receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定GPS采样时间成功\n";

                                    Console.WriteLine(receiveDataString);
                                    dataItemTemp.cap_start = true;
                                    Add_cap_status(System.DateTime.Now.ToString("hh:mm:ss") + "," + dataItemTemp.intDeviceID + "号传感器");
                                    Add_cap_status("采样开始，请等待5分钟的采样过程");
                                }

                                if (read_cap_gps == "1")
                                {
                                    string hour = ConfigurationManager.AppSettings["hours"];
                                    string minute = ConfigurationManager.AppSettings["minutes"];
                                    Add_cap_status(System.DateTime.Now.ToString("hh:mm:ss") + "," + dataItemTemp.intDeviceID + "号传感器");
                                    Add_cap_status("将在" + hour + ":" + minute + "开始采样");
                                }
                            }
                            break;
                        case 0x26: //设定开启和关闭时长的命令
                            if (dataItemTemp.SingleBuffer[7] == 0x01)
                            {
                                receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定开启时长和关闭时长成功\n";

                                Console.WriteLine(receiveDataString);
                            }
                            break;
                        case 0x27: //读取硬件参数的命令
                            int[] hardWareSetParameters = new int[23];
                            for (int i = 0; i < 23; i++)
                            {
                                hardWareSetParameters[i] = dataItemTemp.SingleBuffer[9 + i];
                            }

                            break;
                        case 0x29: //设定服务器IP命令
                            receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定服务器IP成功\n";
                           
                            Console.WriteLine(receiveDataString);
                            break;

                        case 0x30: //设定服务器端口的命令
                            receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定服务器端口号成功\n";
                           
                            Console.WriteLine(receiveDataString);
                            break;
                        case 0x31: //设定AP名称命令
                            receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定AP名称成功\n";
                            
                            Console.WriteLine(receiveDataString);
                            break;
                        case 0x32: //设定AP密码命令
                            receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                    + dataItemTemp.intDeviceID + "--设定AP密码成功\n";
                           
                            Console.WriteLine(receiveDataString);
                            break;
                        case 0x23: //接收到了一个数据包包
                            if (dataItemTemp.isSendDataToServer == true)	// 开始上传采集的AD信息
                            {
                                // The rest of a split frame is read with blocking Receive calls on
                                // this callback thread. If the first read brought 600 bytes and
                                // the next returns 407, iRx reaches 1007 and the loop ends.
                                for (int more = 1; iRx < 1007 && more > 0; iRx += more) //数据包分几次到达时，收齐第7..1006字节再拷贝
                                    more = ClientSocket.Receive(dataItemTemp.SingleBuffer, iRx, dataItemTemp.SingleBuffer.Length - iRx, SocketFlags.None);
                                // Incremented before the copy, so the value now equals the number
                                // of packets received, which is also the number of the next packet
                                // to request.
                                dataItemTemp.currentsendbulk++;
                                // Appends the 1000 payload bytes. After 600 packets datalength is
                                // exactly 600000, the value the check below tests for.
                                for (int j = 7; j < 1007; j++)
                                {
                                    dataItemTemp.byteAllData[dataItemTemp.datalength++] = dataItemTemp.SingleBuffer[j];

                                }
                                if (dataItemTemp.datalength == g_datafulllength)
                                {
                                    // Written under the D:\Data folder with a name built from the
                                    // date, time and device ID; a missing folder makes FileStream
                                    // throw into the inner catch.
                                    StoreDataToFile(dataItemTemp.intDeviceID, dataItemTemp.byteAllData);

                                    dataItemTemp.currentsendbulk = 0;
                                    // Clearing this flag stops the request at the end of this
                                    // method, so the packet chain for this device ends with the
                                    // 600th packet.
                                    dataItemTemp.isSendDataToServer = false;
                                    StoreDataToFile(dataItemTemp.intDeviceID, dataItemTemp.byteAllData);
                                    
                                    receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + clientAddr + "设备号--"
                                        + dataItemTemp.intDeviceID + "--数据上传完毕\n";
                                   
                                    Console.WriteLine(receiveDataString);
                                    Add_cap_status(System.DateTime.Now.ToString("hh:mm:ss") + "," + dataItemTemp.intDeviceID + "号传感器数据上传完毕");
                                    // Once two chosen devices hold full captures, the analysis and
                                    // capture buttons and both combo boxes are enabled on the UI
                                    // thread.
                                    if (count_upload_end() >= 2)
                                    {
                                        this.Dispatcher.BeginInvoke((Action)(() =>
                                        {
                                            pro_model.Cap_text = "上传100.0%";
                                            btn_analyse.IsEnabled = true;
                                            cap_btn.IsEnabled = true;
                                            ComboBox_left.IsEnabled = true;
                                            ComboBox_right.IsEnabled = true;

                                        }));
                                    }

                                }
                            }
                            else //单纯的连续采集
                            {

                                // With no upload in progress, bytes 368 to 373 are read as ASCII
                                // digits: '7' (0x37) minus '0' gives 7, which the hex dump below
                                // shows as "07".
                                for (int j = 368, p = 0; j <= 373; j++, p++)
                                {
                                    dataItemTemp.byteTimeStamp[p] = (Byte)(dataItemTemp.SingleBuffer[j] - '0');
                                }

                                receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "硬件" + dataItemTemp.strAddress + "设备号--"
                                    + dataItemTemp.intDeviceID + "--时间戳是:" + byteToHexStr(dataItemTemp.byteTimeStamp) + "\n";

                                Console.WriteLine(receiveDataString);

                            }
                            break;

                        case 0xFF: //设备的身份认证命令，主要是要将设备号建立SOKCET和IP端口的联系，以便下一步进行控制
                            // Identification only counts the first time; repeated 0xFF frames from
                            // a connection that already has an ID are ignored.
                            if (dataItemTemp.intDeviceID == 0)		//intIDint必然为零
                            {
                                // The ID is stored big-endian in bytes 3 to 6; byteToInt turns 00
                                // 00 01 02 into 258.
                                deviceID[0] = dataItemTemp.SingleBuffer[3];
                                deviceID[1] = dataItemTemp.SingleBuffer[4];
                                deviceID[2] = dataItemTemp.SingleBuffer[5];
                                deviceID[3] = dataItemTemp.SingleBuffer[6];
                                deviceIDIntTemp = byteToInt(deviceID); //设备号作为一个整型一直存在，并且号码每次都保持不变
                                //先检查是否已经存在，如果存在，需要将这个对象的信息存放在Hashtable中
                                String againKey = checkIsHaveID(deviceIDIntTemp);//返回的是string，所以需要作赋值
                                if (againKey != null)//如果当前有
                                {
                                    // The old entry's capture buffer, packet counters and flags
                                    // move to this connection's entry, so an upload cut off by the
                                    // reconnect continues at the old datalength and
                                    // currentsendbulk. byteAllData is an array reference, so both
                                    // entries briefly share one buffer.
                                    DataItem dataItemCopy = (DataItem)htClient[againKey];
                                    dataItemTemp.strIP = clientIP;
                                    dataItemTemp.strPort = clientPort;
                                    dataItemTemp.socket = ClientSocket;
                                    // The new buffer is used by the BeginReceive at the end of
                                    // this method; the current frame has already been read from
                                    // the old one.
                                    dataItemTemp.SingleBuffer = new byte[perPackageLength];
                                    dataItemTemp.strAddress = clientAddr;
                                    dataItemTemp.datalength = dataItemCopy.datalength;
                                    dataItemTemp.byteAllData = dataItemCopy.byteAllData;
                                    dataItemTemp.currentsendbulk = dataItemCopy.currentsendbulk;
                                    dataItemTemp.byteDeviceID = deviceID;
                                    dataItemTemp.intDeviceID = deviceIDIntTemp;
                                    dataItemTemp.isSendDataToServer = dataItemCopy.isSendDataToServer;
                                    dataItemTemp.isChoosed = dataItemCopy.isChoosed;
                                    dataItemTemp.cap_start = dataItemCopy.cap_start;
                                    dataItemTemp.uploadGroup = 0;
                                    dataItemTemp.byteTimeStamp = dataItemCopy.byteTimeStamp;
                                    dataItemTemp.Longitude = dataItemCopy.Longitude;
                                    dataItemTemp.Latitude = dataItemCopy.Latitude;

                                    // Closing the old socket makes its pending receive complete
                                    // with an error, which its own OnReceive call catches in the
                                    // outer catch, ending that chain. The old key is removed while
                                    // the lock is held.
                                    lock (htClient)
                                    {
                                    dataItemCopy.socket.Close(); //关闭重连之前的旧连接
                                    htClient.Remove(againKey);

                                    htClient[clientAddr] = dataItemTemp; //替换掉re connect 之前的内容
                                    }

                                }
                                else//如果以前没有ID号码，就表明包含了一个新的传感器
                                {
                                    // A first-time device starts unchosen; it only becomes A or B
                                    // after a combo box choice runs check_ComboBox_left.
                                    dataItemTemp.intDeviceID = deviceIDIntTemp; //设备号作为一个整型一直存在，并且号码每次都保持不变
                                    dataItemTemp.byteDeviceID = deviceID;  // device ID 被改变掉
                                    dataItemTemp.isChoosed = false;
                                }

                            }
                            break;
                        case 0x24://读取时间戳信息
                            break;
                        case 0x28:////控制采样时长命令
                            break;
                        case 0x2A://设置服务器IP
                            break;
                        case 0x2B://设置服务器端口
                            break;
                        case 0x2C://设置AP名称
                            break;
                        case 0x2D://设置AP密码
                            break;
                        case 0x2E://设置局域网通讯名称
                            break;
                        case 0x2F://设置局域网通讯密码
                            break;
                        default:
                            break;
                    }

                    // The request sends currentsendbulk: packet 0 right after the 0x55 reply, then
                    // 1 after the first data packet, and so on, until the 600th packet clears the
                    // flag.
                    if (dataItemTemp.isSendDataToServer)
                    {
                        SendCmdSingle(SetADcmd(dataItemTemp.currentsendbulk), dataItemTemp.byteDeviceID, dataItemTemp.socket);
                        receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "从硬件" + clientAddr + "设备号--"
                               + dataItemTemp.intDeviceID + "--第" + dataItemTemp.currentsendbulk + "包\n";
                        Console.WriteLine(receiveDataString);
                    }





                    }
                    catch (Exception ex) //处理一个包出错时照常接收下一个包
                    {
                        Console.WriteLine(ex);
                    }
                }
                else if (iRx == 0)//如果接收到的字节为0，表明对方要么closed 要么half-closed 要么full-closed, 则系统主动关闭socket!
                {
                    // The entry stays in htClient after this; check_Socket removes it on its next
                    // run, when sending to the closed socket throws.
                    ClientSocket.Shutdown(SocketShutdown.Both);
                    ClientSocket.Close();
                    receiveDataString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "设备--" +
                              dataItemTemp.intDeviceID + "--设备自己关闭socket";//这里设备自己收到关闭信号之后，可以自动闭合他的socket


                }
                ClientSocket.BeginReceive(dataItemTemp.SingleBuffer, 0, dataItemTemp.SingleBuffer.Length, SocketFlags.None,
                    new AsyncCallback(OnReceive), ClientSocket);

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

        }//接收来自客户端的信息，当然客户端使用的是异步发送那么该接收函数自动只执行一次，因此可以实用onreceive无限接收

        /// <summary>
        /// Marks every identified device for upload and resets its counters. No request goes out
        /// here; each device's first request is sent at the end of its next OnReceive.
        /// </summary>
        private void UploadADdataByGroup()
        {
            lock (htClient)
            foreach (DictionaryEntry de in htClient)
            {
                DataItem dataItemTemp = (DataItem)de.Value;
                if (dataItemTemp.intDeviceID != 0)
                {
                            dataItemTemp.isSendDataToServer = true;//开始采集AD数据上传到指定服务器
                            dataItemTemp.datalength = 0;
                            dataItemTemp.currentsendbulk = 0;
                }
            }
        }

        //群发时候，声明单个手机的发送
        public void SendCmdSingle(byte[] cmd, byte[] id, Socket deviceSocket, int IsSend)
        {
            // A zero IsSend skips the command entirely. Otherwise the device ID is written into
            // bytes 3 to 6 of the caller's array, so the array needs at least 7 bytes and must not
            // be reused while the send is in flight.
            if (IsSend != 0)
            {
                cmd[3] = id[0];
                cmd[4] = id[1];
                cmd[5] = id[2];
                cmd[6] = id[3];
                try
                {
                    deviceSocket.BeginSend(cmd, 0, cmd.Length, SocketFlags.None, new AsyncCallback(OnSend), deviceSocket);
                    string currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    System.Diagnostics.Debug.WriteLine(currentTime + "向设备" + byteToHexStr(id) + "发送命令是：" + byteToHexStr(cmd) + "\n");

                }
                catch (Exception ex)
                {

                    string str = DateTime.Now.ToString() + "出错信息：---" + ex.Message + "\n";
                    System.Diagnostics.Debug.WriteLine(str);
                }
            }
        }
        /// <summary>
        /// Two uppercase hex digits per byte: {0x0A, 0xFF} gives "0AFF". A null array gives an
        /// empty string.
        /// </summary>
        private static string byteToHexStr(byte[] bytes)
        {
            string returnStr = "";
            if (bytes != null)
            {
                for (long i = 0; i < bytes.Length; i++)
                {
                    returnStr += bytes[i].ToString("X2");
                }
            }
            return returnStr;

        }
        private void StoreDataToFile(int intDeviceID, byte[] bytes) //这种方法采集到的数据是600000长度
        {
            // Hour, minute and second are not zero-padded, so 09:05:03 for device 7 gives
            // "...--9-5-3--7". Two saves in the same second for the same device get the same name.
            string stringDeviceId = DateTime.Now.ToString("yyyy-MM-dd") + "--" +DateTime.Now.Hour.ToString()+"-"+DateTime.Now.Minute.ToString()+"-"+DateTime.Now.Second.ToString()+"--"+intDeviceID.ToString();
            byte[] bt_date = { 0xAA, 0x55 };
            string file_path="D:\\\\Data\\\\"+stringDeviceId+".dat";
            FileStream fs = new FileStream(file_path, FileMode.OpenOrCreate, FileAccess.ReadWrite);

            int offset = 0;
            // The file holds 0xAA, then the data, then 0x55: 600002 bytes for a full capture.
            fs.Write(bt_date, offset, 1);
            fs.Write(bytes, offset, bytes.Length);
            fs.Write(bt_date, 1, 1);
            fs.Flush();
            fs.Close();
        }
        /// <summary>
        /// 选取某个设备发送指令
        /// </summary>

       private void SendCmdSingle(byte[] cmd, byte[] id, Socket deviceSocket)
       {
           cmd[3] = id[0];
           cmd[4] = id[1];
           cmd[5] = id[2];
           cmd[6] = id[3];

           try
           {
               deviceSocket.BeginSend(cmd, 0, cmd.Length, SocketFlags.None, new AsyncCallback(OnSend), deviceSocket);
           }

           catch (Exception ex)
           {   
               Console.WriteLine(ex);
           }
       }

       /// <summary>
       /// Each pair of bytes becomes a big-endian 16-bit sample (01 00 gives 256), then every
       /// sample has the mean subtracted and is divided by the mean. An odd last byte is ignored,
       /// and a zero mean makes every result NaN.
       /// </summary>
       public double[] Unitary(byte[] data)
       {
           double[] tempdata = new double[data.Length / 2];
           double[] dataafternormalization = new double[data.Length / 2];
           double data_sum = 0;

           for (int point = 0; point < data.Length / 2; point++)
               tempdata[point] = (data[2 * point] * 256 + data[2 * point + 1]);
           for (int point = 0; point < data.Length / 2; point++)
               data_sum = data_sum + tempdata[point] / (data.Length / 2);
           for (int point = 0; point < data.Length / 2; point++)
               dataafternormalization[point] = (tempdata[point] - data_sum) / data_sum;
           return dataafternormalization;
       }

       public double[] getAnalyzeData(double[] A, double[] B)
       {
           // aimlength ends as the largest power of two that is strictly below A.Length: for
           // 300000 samples it goes up to 524288 and is halved back to 262144.
           int aimlength = 1;
           while (aimlength <= A.Length)
           {
               aimlength = aimlength * 2;
           }
           aimlength = aimlength / 2;
           double[] tempA = new double[aimlength];
           double[] tempB = new double[aimlength];
           // The window starts 10000 samples in, so A and B must each hold at least aimlength +
           // 10000 samples. With 300000 this uses samples 10000 to 272143; for a power-of-two
           // length such as 262144 the window runs past the end and throws.
           for (int i = 0; i < aimlength; i++)
           {
               tempA[i] = A[i + 10000];
               tempB[i] = B[i + 10000];
           }
           CrossCorrelation crossc = new CrossCorrelation();
           // g_OffSet treats the middle index of this result as zero shift.
           double[] R = crossc.Rxy(tempA, tempB);
           return R;
       }

       /// <summary>
       /// The index returned by p.max is measured against the middle of R: with 1000 entries and
       /// index 520, OffSet is 20.
       /// </summary>
       public int g_OffSet(double[] R)
       {
           int N = R.Length;
           Position p = new Position();
           int maxR = p.max(R);
           int OffSet = maxR - N / 2;
           return OffSet;
       }


       /// <summary>
       /// Finishes every BeginSend in this class, including the one-byte probes from check_Socket;
       /// failures are only written to the console.
       /// </summary>
       private void OnSend(IAsyncResult ar)
       {


           try
           {
               Socket ClientSocket = (Socket)ar.AsyncState;
               ClientSocket.EndSend(ar);

           }

           catch (Exception ex)
           {
               Console.WriteLine(ex);
           }
         

       }//发送数据给来自客户端

       /// <summary>
       /// The packet number goes in high byte first: bulkCount 300 writes 0x01 into byte 11 and
       /// 0x2C into byte 12. SendCmdSingle then writes the device ID into bytes 3 to 6 of the same
       /// array.
       /// </summary>
       private byte[] SetADcmd(int bulkCount)
       {
           byte[] bytes = cmdItem.CmdADPacket;
           byte[] countBytes = intToBytes(bulkCount);
           bytes[11] = countBytes[0];
           bytes[12] = countBytes[1];

           return bytes;
       }

       private static byte[] intToBytes(int value)
       {
           //int类型占字节数
           byte[] src = new byte[2];
           // Only the low 16 bits survive: 70000 (0x11170) gives 0x11 and 0x70.
           src[0] = (byte)((value >> 8) & 0xFF);
           src[1] = (byte)(value & 0xFF);
           return src;
       }//int转byte[]

       /// <summary>
       /// Big-endian: index 0 carries 16777216 and index 3 carries 1, so 00 00 01 02 gives 258.
       /// Bytes past index 3 are ignored, and a first byte of 0x80 or more overflows to a negative
       /// int.
       /// </summary>
       private static int byteToInt(byte[] bytes)
       {
           int returnValue = 0;
           if (bytes != null)
           {
               for (long i = 0; i < bytes.Length; i++)
               {
                   if (i == 3)
                   {
                       returnValue += bytes[i];
                   }
                   else if (i == 2)
                   {
                       returnValue += bytes[i] * 256;
                   }
                   else if (i == 1)
                   {
                       returnValue += bytes[i] * 65536;
                   }
                   else if (i == 0)
                   {
                       returnValue += bytes[i] * 16777216;
                   }
               }
           }
           return returnValue;
       }// 将byte[4]转换为int类型
       /// <summary>
       /// Returns the strAddress of the first entry with this ID, or null. strAddress is the same
       /// endpoint string used as the Hashtable key, so the result can index htClient directly.
       /// </summary>
       private string checkIsHaveID(int id)
       {
           lock (htClient)
           foreach (DictionaryEntry de in htClient)
           {
               DataItem dataItemTemp = (DataItem)de.Value;
               if (dataItemTemp.intDeviceID == id)
                   return dataItemTemp.strAddress;
           }
           return null;
       }//从哈希表提取出设备的ID 使得下次链接ID号能够自动更新


        /// <summary>
        /// Safe to call from socket threads because the list change is marshalled to the UI thread;
        /// entries appear in the order the calls are queued.
        /// </summary>
        private void AddAddress(string msg)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ListBox_ID.Items.Add(msg);
                }));
        }
        /// <summary>
        /// Like AddAddress, but for the status list, and callable from any thread.
        /// </summary>
        private void Add_cap_status(string msg) 
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                list_status.Items.Add(msg);
            }));
        }
   
    ///////////////////////////////基于多线程异步比特数据每秒的动态演示//////////////////////////////////

        /// <summary>
        /// 在采集过程中动态显示采集和采样进度条
        /// </summary>
        private void Check_cap()
        {
            // cap_start is cleared so that check_status, which runs every 3 seconds, starts this
            // display once per sampling round instead of on every tick.
            lock (htClient)
            foreach (DictionaryEntry de in htClient)
            {
                DataItem dataItemTemp = (DataItem)de.Value;
                dataItemTemp.cap_start = false;
            }

            // The 2-second timer runs 95 ticks, about 190 seconds, and shows sampling progress
            // until Check_cap_end writes 100%.
            this.Dispatcher.BeginInvoke((Action)(() =>
             {
                 progress = 0;
                 cap_btn.IsEnabled = false;
                DispatcherTimer progressbardis = new DispatcherTimer();
                progressbardis.Tick += new EventHandler(ProgressBar_show);
                progressbardis.Interval = TimeSpan.FromSeconds(2d);
                progressbardis.Start(); 
             }));
        
        }

        private void Check_cap_end()
        {
            // ToServer is cleared for the same reason as cap_start in Check_cap, so the upload
            // display starts only once.
            lock (htClient)
            foreach (DictionaryEntry de in htClient)
            {
                DataItem dataItemTemp = (DataItem)de.Value;
                dataItemTemp.ToServer = false;
            }

            // The 1.5-second timer runs 95 ticks, about 142 seconds, and shows upload progress;
            // the 100% text comes from OnReceive once two chosen devices have full captures.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                pro_model.Cap_text = "采样100.0%";
                DispatcherTimer progressbardis = new DispatcherTimer();
                progressbardis.Tick += new EventHandler(getdata_show);
                progressbardis.Interval = TimeSpan.FromSeconds(1.5);
                progressbardis.Start(); 

            }));
        }

        //数据上传结束的选中设备个数
       private int count_upload_end()
       {
           int ii = 0;
           lock (htClient)
           foreach (DictionaryEntry de in htClient)
           {
               DataItem dataItemTemp = (DataItem)de.Value;
               if (dataItemTemp.datalength == g_datafulllength && dataItemTemp.isChoosed == true) //上传数据包结束
               {
                   ii++;
               }
           }
           return ii;
       }

       /// <summary>
       /// Counts the devices marked as chosen by check_ComboBox_left.
       /// </summary>
       private int count_sensor_sum()
       {
           int ii = 0;
           lock (htClient)
           foreach (DictionaryEntry de in htClient)
           {
               DataItem dataItemTemp = (DataItem)de.Value;
               if (dataItemTemp.isChoosed == true)
                   ii++;
           }
           return ii;
       }

       /// <summary>
       /// 处理冒泡排序
       /// </summary>
       private int[] MaoPao(int[] shuJu) //这里采用了双循环，看上去比较费事 
       {
           for (int i = 1; shuJu[i] != 0; i++)
           {
               for (int j = shuJu.Length; j >= i; j--)
               {
                   if (shuJu[j] < shuJu[j - 1])
                   {
                       int temp = shuJu[j];
                       shuJu[j] = shuJu[j - 1];
                       shuJu[j - 1] = temp;
                   }
               }
           }
           return shuJu;
       }

        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so progress changes here and the queued lambda
        /// reads it when it runs. Tick 1 shows 1.0%; at 95 the counter resets and the timer stops
        /// itself.
        /// </summary>
        private void ProgressBar_show(object sender, EventArgs e)
       {
           progress++;
           this.Dispatcher.BeginInvoke((Action)(() =>
           {
                 pro_model.Cap_text = "采样"+progress+".0%";
                 if (progress == 95)
                 {

                     progress = 0;
                     DispatcherTimer timer = (DispatcherTimer)sender;
                     timer.Stop();
                     timer.Tick -= new EventHandler(ProgressBar_show);
                 }
             
        
           }));
       }

        /// <summary>
        /// Same counting as ProgressBar_show, with upload text; the counter is not reset before it
        /// starts, so it continues from whatever value progress holds.
        /// </summary>
        private void getdata_show(object sender, EventArgs e)
        {

            progress++;
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                pro_model.Cap_text = "上传" + progress + ".0%";
                if (progress == 95)
                {

                    progress = 0;
                    DispatcherTimer timer = (DispatcherTimer)sender;
                    timer.Stop();
                    timer.Tick -= new EventHandler(getdata_show);
                }


            }));


        }


        /// <summary>
        /// 判断是否有connect对象断掉了
        /// </summary>
        private void check_Socket_StartTime()
        {
            DispatcherTimer checksockettime = new DispatcherTimer();
            checksockettime.Tick += new EventHandler(check_Socket);
            // Every 180 seconds, so a dead connection may stay listed for up to three minutes.
            checksockettime.Interval = TimeSpan.FromSeconds(180d);
            checksockettime.Start(); 

        
        }
        /// <summary>
        /// A one-byte send is the liveness probe: only a socket whose BeginSend throws at once,
        /// such as one already closed, counts as dropped. A peer that vanished without any error
        /// stays listed until a send fails.
        /// </summary>
        private void check_Socket(object sender, EventArgs e)
        {
            byte[] close_cmd = new byte[] { 0x01 };
            string[] close_str = new string[10];

            // Dead addresses are collected here and removed after the loop, because removing from
            // a Hashtable while enumerating it makes the enumerator throw.
            int close_sum = 0;
            lock (htClient)
            foreach (DictionaryEntry de in htClient)
            {
                DataItem dataItemTemp = (DataItem)de.Value;
                try
                {
                    dataItemTemp.socket.BeginSend(close_cmd, 0, close_cmd.Length, SocketFlags.None, new AsyncCallback(OnSend), dataItemTemp.socket);
                }
                catch (Exception ex)
                {
                    dataItemTemp.socket.Close();
                    Add_cap_status(dataItemTemp.intDeviceID + "已经掉线，请重新搜索设备");
                    close_str[close_sum] = dataItemTemp.strAddress;
                    close_sum = close_sum + 1;
                    Console.WriteLine(ex);
                }
          
            }
            lock (htClient)
            for (int i = 0; i < close_sum; i++)
               htClient.Remove(close_str[i]);

            // Rebuilds ListBox_ID with the same lettering as the end of a search, so a removed
            // device shifts the letters of the entries that follow it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                ListBox_ID.Items.Clear();//使得设备号重新开始
                char letter = 'A';
                lock (htClient)
                foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                {
                    DataItem dataItemTemp = (DataItem)de1.Value;
                    if (dataItemTemp.intDeviceID != 0)
                        AddAddress(letter + "探头(ID" + dataItemTemp.intDeviceID + ")");
                    letter++;
                }
            }));      

        }

        /// <summary>
        /// "More than one" means at least two devices. For example, when two devices answer the
        /// 0x25 command with Cap_choose "0", both set cap_start, and the next tick starts the
        /// sampling display.
        /// </summary>
        private void check_status(object sender, EventArgs e)
        {
            Byte cap_zhuangtai = 0;
            Byte ToServer_zhuangtai = 0;
            lock (htClient)
            foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
            {
                DataItem dataItemTemp = (DataItem)de1.Value;
                if (dataItemTemp.cap_start == true)
                {
                    cap_zhuangtai++;

                }
                if (dataItemTemp.ToServer == true)
                {
                    ToServer_zhuangtai++;

                }


            }
            if(cap_zhuangtai>1)
                  {
                      Check_cap();
                      // The device choice is locked during sampling and unlocked in OnReceive once
                      // two uploads have finished.
                      ComboBox_left.IsEnabled = false;
                      ComboBox_right.IsEnabled = false;
                  }
            if (ToServer_zhuangtai > 1)
                Check_cap_end(); 
            
        }

        /// <summary>
        /// Refills the sender with one letter per table entry, counting entries whose ID is still
        /// 0, which matches the positions check_ComboBox_left counts.
        /// </summary>
        private void Selection(object sender, EventArgs e)
              {   
                  ComboBox comboBox = (ComboBox)sender;

                  comboBox.Items.Clear();//使得设备号重新开始
                  char letter = 'A';

                  
                
            lock (htClient)
            foreach (DictionaryEntry de1 in htClient) //验证是否有device为0的情况出现		
                  {
                      ComboBoxItem now=new ComboBoxItem();
                      now.Content = letter++;
                      comboBox.Items.Add(now);
                  }
          }
        private void sele(object sender, SelectionChangedEventArgs e)
        {
            // Each selection change starts its own 2-second one-shot timer, so the choice is
            // applied after the combo box text has updated.
            DispatcherTimer comboboxtimerdis = new DispatcherTimer();
            comboboxtimerdis.Tick += new EventHandler(check_ComboBox_left);
            comboboxtimerdis.Interval = TimeSpan.FromSeconds(2d);
            comboboxtimerdis.Start();

        }
        /// <summary>
        /// Resets every choice and then marks the entries at the enumeration positions named by the
        /// two letters: left "A" and right "C" choose the 1st and 3rd entries. The same letter on
        /// both sides chooses only one device, so check_ComboBox then keeps the capture button
        /// disabled.
        /// </summary>
        private void check_ComboBox_left(object sender, EventArgs e)
        {
            try
            {
                int a, b, c;
              DispatcherTimer timer = (DispatcherTimer)sender;
              timer.Stop();
              timer.Tick -= new EventHandler(check_ComboBox_left);
              
              lock (htClient)
              foreach (DictionaryEntry de1 in htClient)
              {
                  DataItem dataItemTemp = (DataItem)de1.Value;
                  dataItemTemp.isChoosed = false;
              }

              // Letters A to G map to positions 1 to 7. Anything else, including an empty box,
              // maps to 100, which matches no position unless the table holds at least 100
              // entries.
              if (ComboBox_left.Text == "A")
                  a = 1;
              else if (ComboBox_left.Text == "B")
                  a = 2;
              else if (ComboBox_left.Text == "C")
                  a = 3;
              else if (ComboBox_left.Text == "D")
                  a = 4;
              else if (ComboBox_left.Text == "E")
                  a = 5;
              else if (ComboBox_left.Text == "F")
                  a = 6;
              else if (ComboBox_left.Text == "G")
                  a = 7;
              else
                  a = 100;

              if (ComboBox_right.Text == "A")
                  b = 1;
              else if (ComboBox_right.Text == "B")
                  b = 2;
              else if (ComboBox_right.Text == "C")
                  b = 3;
              else if (ComboBox_right.Text == "D")
                  b = 4;
              else if (ComboBox_right.Text == "E")
                  b = 5;
              else if (ComboBox_right.Text == "F")
                  b = 6;
              else if (ComboBox_right.Text == "G")
                  b = 7;
              else
                  b = 100;

              c = 0;
              lock (htClient)
              foreach (DictionaryEntry de1 in htClient)
              {
                  c++;
                  DataItem dataItemTemp = (DataItem)de1.Value;
                  if (c == a)
                  {
                      dataItemTemp.isChoosed = true;
                  }

                      if (c == b)
                      {
                          dataItemTemp.isChoosed = true;
                      }
                 
              }
  
            // Checks 2 seconds later whether the choice yields at least two devices that are not
            // uploading.
            DispatcherTimer choosetimerdis = new DispatcherTimer();
            choosetimerdis.Tick += new EventHandler(check_ComboBox);
            choosetimerdis.Interval = TimeSpan.FromSeconds(2d);
            choosetimerdis.Start();
            }
            catch
            {
            }
        }
        private void check_ComboBox(object sender, EventArgs e)
        {
            DispatcherTimer timer = (DispatcherTimer)sender;
            timer.Stop();
            timer.Tick -= new EventHandler(check_ComboBox);

            // Chosen devices that are still uploading do not count, so the capture button stays
            // off until uploads finish.
            Byte checkcnt = 0;
            lock (htClient)
            foreach (DictionaryEntry de1 in htClient)
            {
                DataItem dataItemTemp = (DataItem)de1.Value;
                if (dataItemTemp.isChoosed==true)
                {
                    if (dataItemTemp.isSendDataToServer == false)
                    {
                        checkcnt++; 
                    }
                }
            }
            // The handler already runs on the UI thread, so both branches only queue the button
            // change.
            if (checkcnt > 1)//如果达到了选择个数
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {                    
                        cap_btn.IsEnabled = true;
                }));
               
                
            }
            else
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    cap_btn.IsEnabled = false;                    
                }));
            }
           
        }

        /// <summary>
        /// Lists one letter per entry in both combo boxes and preselects A on the left and B on the
        /// right. With one entry only the left box gets a selection and the timer keeps running;
        /// the timer stops itself once the table holds at least two entries.
        /// </summary>
        private void Add_AB(object sender, EventArgs e)
        {
                Byte count = 0;
                    char letter = 'A';
                    
                    ComboBox_right.IsEnabled = true;
                    ComboBox_left.IsEnabled = true;
                    ComboBox_right.Items.Clear();//使得设备号重新开始
                    ComboBox_left.Items.Clear();//使得设备号重新开始
                    lock (htClient)
                    foreach (DictionaryEntry de1 in htClient)
                    {
                        DataItem dataItemTemp = (DataItem)de1.Value;
                        ComboBoxItem a = new ComboBoxItem();
                        ComboBoxItem b = new ComboBoxItem();
                        a.Content = letter;
                        b.Content = letter;
                        ComboBox_right.Items.Add(a);
                        ComboBox_left.Items.Add(b);
                        letter++;
                    }
                    lock (htClient)
                    foreach (DictionaryEntry de1 in htClient)
                    {
                        DataItem dataItemTemp = (DataItem)de1.Value;
                        count++;
                        // The loop stops at the second entry, so count never goes above 2 and
                        // cannot overflow its byte.
                        if (count == 2)
                        {
                            ComboBox_right.SelectedIndex = 1;
                            break;
                        }
                        else if (count == 1)
                        {
                           ComboBox_left.SelectedIndex = 0;
                        }
                    }
                    if (count > 1)
                    {
                        DispatcherTimer timer = (DispatcherTimer)sender;
                        timer.Stop();
                        timer.Tick -= new EventHandler(Add_AB);
                    }

        }
    }
}

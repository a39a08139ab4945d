/*
 * Connects to an instrument over a serial port, polls it for live power readings, reads and writes
 * its ten threshold records, uploads its stored test records, grades them as pass, warn or fail,
 * and saves them to an Excel file. The decode object owns the port; the constructor maps each
 * incoming command code to a cmd_* handler, and those handlers use Dispatcher.Invoke for message
 * boxes and table changes. Buttons do not talk to the device in a loop themselves: they set the
 * isSendReadThr, isSendSetThr and isSendUpData flags, dTimer resends the matching request every
 * tick, and the reply handlers advance counters or clear the flags. Connect_Click must see isLink
 * set by cmd_link before dTimer starts. Thresholds are read before an upload, because grading
 * looks them up in the threshold array. The language choice is read from and written back to
 * Config.xml.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Data;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace MIDATIX
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow
    {
        #region Parameters

        private const string Caption = "PON";
        /// <summary>
        /// PASS, ALARM and INVALID are not result codes but indices into a three-element limit
        /// array: 0 is the upper bound for a pass, 1 the lower bound for a pass, and 2 the lower
        /// bound for a warning (see GetTestRes).
        /// </summary>
        private const int PASS = 0;
        private const int ALARM = 1;
        private const int INVALID = 2;

        private const string XmlPath = ".//Config.xml";
        private const string LogoDirPath = ".//Logo";
        private const string SaveDirPath = ".//Save";

        /// <summary>
        /// If this file exists next to the program, the constructor shows the extra tab; otherwise
        /// it stays hidden.
        /// </summary>
        private const string CalFile = ".//Cal.bat";
        /// <summary>
        /// Runs from construction onward and rescans the registry list of serial ports every 100
        /// ms.
        /// </summary>
        private readonly DispatcherTimer dPortTimer = new DispatcherTimer();
        /// <summary>
        /// Enabled only after a successful connect; each 250 ms tick sends whichever requests the
        /// isSend* flags call for, plus a live reading request.
        /// </summary>
        private readonly DispatcherTimer dTimer = new DispatcherTimer(); //设置定时器
        /// <summary>
        /// Chooses CMD_PUSH_DEF_CAL instead of CMD_PUSH_CAL in the three wavelength calibration
        /// handlers.
        /// </summary>
        private readonly bool bFactoryMode;

        private readonly decode portDecode = new decode();
        /// <summary>
        /// Ten threshold records as strings: columns 0–8 hold the nine limits (pass, alarm, invalid
        /// for each of three wavelengths), column 10 the record number and column 11 the name.
        /// </summary>
        private readonly string[,] threshold = new string[10, 12];
        /// <summary>
        /// Position of the threshold grid row being written; -1 means none. cmd_set_thr accepts
        /// only a reply whose first byte equals selectRow + 1.
        /// </summary>
        private int selectRow = -1;
        /// <summary>
        /// One-based number of the threshold record being requested. It runs from 1 to 10 and is
        /// reset to 1 once all ten have arrived.
        /// </summary>
        private byte threDataIndex = 1;
        /// <summary>
        /// Frame built by SetThreshold and resent by dTimer until cmd_set_thr confirms it; it is
        /// replaced by a new 256-byte array on each SetThreshold call.
        /// </summary>
        private byte[] txBuff = new byte[256];
        private readonly UpThreDelegate upThreDelegate;
        private delegate MessageBoxResult MessageShowDelegate(string msgText);

        /// <summary>
        /// Scratch limit arrays refilled from each threshold row while cmd_updata grades a record,
        /// indexed by PASS, ALARM and INVALID.
        /// </summary>
        private readonly double[] w1Limit = new double[3];
        private readonly double[] w2Limit = new double[3];
        private readonly double[] w3Limit = new double[3];

        /// <summary>
        /// Language index from Config.xml: 0, 1 or 2 select a language file; -1 until LoadXmlDoc
        /// runs.
        /// </summary>
        private int selLang = -1;

        private bool beginEdit;
        private List<string> dgColumnName;
        private DataTable dtTestData;
        private DataTable dtThreData;
        private double dW1Value;
        private double dW2Value;
        private double dW3Value;
        private bool isEnableLogo;
        private bool isLink;
        private bool isSendReadThr;
        private bool isSendSetThr;
        private bool isSendUpData;
        private bool isUpTestData;
        private string logoPath;
        private List<string> lvColumnName;
        private string msgCalComplete;
        private string msgChooseDelete;
        private string msgChooseWave;
        private string msgConfirmClearData;
        private string msgConfirmDelete;
        private string msgConfirmResetFactory;
        private string msgConnectPort;
        private string msgConnectSuccess;
        private string msgCoverThre;
        private string msgDataUploadOver;
        private string msgDestAddr;
        private string msgDisConnectPort;
        private string msgNoTestData;
        private string msgPowerSuccessCal;
        private string msgResetFactory;
        private string msgSetSuccess;
        private string msgUsingThre;
        private readonly Person person;
        private int portCount;
        private string portName;
        private string resFail;
        private string resPass;
        private string resWarn;
        /// <summary>
        /// Record number requested next during an upload. UpThresholdData sets it to 0, and
        /// cmd_updata increments it on every reply, including the final empty one.
        /// </summary>
        private ushort testDataIndex;
        /// <summary>
        /// False while the constructor runs, so the SelectionChanged event raised by LoadLanguage
        /// setting LangChange.SelectedIndex returns early instead of writing the language back to
        /// Config.xml.
        /// </summary>
        private bool isSelectChanged;

        #endregion

        public MainWindow()
        {
            // The loaders depend on this order: LoadXmlDoc sets isEnableLogo and selLang before
            // LoadLogo and LoadLanguage read them, and both DataTables exist before any handler or
            // button can fill them.
            InitializeComponent();

            if (File.Exists(CalFile))
            {
                TabItem.Visibility = Visibility.Visible;
            }
            else
            {
                TabItem.Visibility = Visibility.Hidden;
            }

            // The port timer starts here, so the port combo box fills before the user connects;
            // dTimer is only configured here and is not enabled.
            dPortTimer.IsEnabled = true;
            dPortTimer.Interval = TimeSpan.FromMilliseconds(100);
            dPortTimer.Tick += DPortTimer_Tick;

            dTimer.Interval = TimeSpan.FromMilliseconds(250);
            dTimer.Tick += DTimer_Tick;

            // The Person resource is the binding target for the live readings, version text,
            // wavelength list and device address that the reply handlers set.
            person = (Person) FindResource("KeyPerson");

            LoadXmlDoc();
            LoadLvData();
            LoadDgThreshold();
            LoadLogo();
            LoadLanguage();
            isSelectChanged = true;

            // Each add_cmd pairs a command code with the handler that decode calls when a frame
            // with that code arrives; each handler receives the payload and the sender's address.
            portDecode.start_decode();
            portDecode.add_cmd(CMDS.CMD_LINK, cmd_link);
            portDecode.add_cmd(CMDS.CMD_PUSH_CAL, cmd_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_OPM, cmd_comcal);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEF_CAL, cmd_def_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_ADDR, cmd_set_addr);
            portDecode.add_cmd(CMDS.CMD_PUSH_UPDATA, cmd_updata);
            portDecode.add_cmd(CMDS.CMD_PUSH_ZERO, cmd_zero);
            portDecode.add_cmd(CMDS.CMD_PUSH_READTHR, cmd_readthr);
            portDecode.add_cmd(CMDS.CMD_PUSH_READrelatethr, cmd_relatethr);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_THR, cmd_set_thr);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEL, cmd_del_record);
            portDecode.add_cmd(CMDS.CMD_SET_TIME, cmd_set_time);
            portDecode.add_cmd(CMDS.CMD_PUSH_dbm, cmd_read_dbm);
        }

        #region 加载

        /// <summary>
        /// Reads company name, logo flag and language from Config.xml. A non-boolean logo value
        /// makes Convert.ToBoolean throw; a missing language value converts to 0.
        /// </summary>
        private void LoadXmlDoc()
        {
            var path = "Setting/CompanyName";
            person.CompanyName = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/EnableLogo";
            var strLogoFlag = XmlHelper.GetValue(XmlPath, path);
            if (!string.IsNullOrEmpty(strLogoFlag))
            {
                isEnableLogo = Convert.ToBoolean(strLogoFlag);
            }

            path = "Setting/Language";
            selLang = Convert.ToInt32(XmlHelper.GetValue(XmlPath, path));
        }

        /// <summary>
        /// When the logo is disabled the row is collapsed, but the image is still loaded. Only the
        /// first file that GetFiles returns is used; if the folder is empty, logoPath stays null,
        /// the Uri constructor throws, and the empty catch leaves the image unset.
        /// </summary>
        private void LoadLogo()
        {
            if (!isEnableLogo)
            {
                RowLogo.Height = GridLength.Auto;
                GridLogo.Visibility = Visibility.Collapsed;
            }

            var di = new DirectoryInfo(LogoDirPath);
            if (!di.Exists)
                return;

            var fileList = di.GetFiles();

            if (fileList.Length != 0)
            {
                foreach (var fileInfo in fileList)
                {
                    logoPath = fileInfo.FullName;
                    break;
                }
            }
            try
            {
                var bitmapImage = new BitmapImage(new Uri(logoPath, UriKind.Absolute));
                LogoSource.Source = bitmapImage;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Message box with only OK, used for information and routed through MessageShowDelegate
        /// when a reply handler needs the UI thread.
        /// </summary>
        private static MessageBoxResult MessageInfoImage(string msgText)
        {
            return MessageBox.Show(msgText, Caption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Message box with OK and Cancel; callers treat Cancel as "abort the action".
        /// </summary>
        private static MessageBoxResult MessageWarnImage(string msgText)
        {
            return MessageBox.Show(msgText, Caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        }
        #endregion

        #region 定时获取数据

        /// <summary>
        /// Each tick can send up to three requests. The set-threshold and upload requests are
        /// repeated every tick until their reply handlers clear the flags. A threshold read and a
        /// live reading never go out in the same tick.
        /// </summary>
        private void DTimer_Tick(object sender, EventArgs e)
        {
            if (isSendUpData)
            {
                // Requests record number testDataIndex as two bytes in the machine's byte order.
                var lindex = BitConverter.GetBytes(testDataIndex);
                portDecode.send_cmd((byte) CMDS.CMD_PUSH_UPDATA, lindex, 2);
            }

            if (isSendSetThr)
            {
                // Sends the first 50 bytes of the frame built by SetThreshold: the 48 bytes of
                // serial number, name and nine floats, plus two zero bytes.
                portDecode.send_cmd((byte) CMDS.CMD_PUSH_SET_THR, txBuff, 50);
            }

            if (isSendReadThr)
            {
                // cmd_readthr increments threDataIndex only when a reply's record number matches,
                // so the same record is requested every tick until it arrives. After record 10 the
                // read ends and the grid is filled on the UI thread.
                if (threDataIndex > 10)
                {
                    isSendReadThr = false;
                    threDataIndex = 1;
                    Dispatcher.Invoke(new UpThreDelegate(UpThresholdData), null);
                }
                else
                {
                    var arg = new byte[100];
                    // Payload is the one-based record number followed by a zero byte; the
                    // remaining bytes of the six-byte count are zero.
                    arg[0] = threDataIndex;
                    arg[1] = 0x00;
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_READTHR, arg, 6);
                }
            }
            else
            {
                // When no threshold read is running, every tick asks for a live reading;
                // cmd_read_dbm handles the reply. The two 0xFF bytes are sent as they stand.
                var arg = new byte[100];
                arg[0] = 0xFF;
                arg[1] = 0xFF;
                portDecode.send_cmd((byte) CMDS.CMD_PUSH_dbm, arg, 2);
            }
        }

        /// <summary>
        /// Lists the serial devices that Windows records under HKLM\Hardware\DeviceMap\SerialComm.
        /// The combo box is rebuilt only when the number of entries differs from portCount, so a
        /// change that keeps the count is not picked up.
        /// </summary>
        private void DPortTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var hklm = Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
                if (hklm == null)
                    return;
                var portCapacity = hklm.GetValueNames();
                if (portCount == portCapacity.Length)
                    return;
                CboPortName.Items.Clear();
                foreach (var name in portCapacity)
                {
                    // Each registry value's data is the port name. After the loop, the box shows
                    // the last port listed.
                    var sPortValue = (string) hklm.GetValue(name);
                    CboPortName.Items.Add(sPortValue);
                    portCount = portCapacity.Length;

                    CboPortName.Text = sPortValue;
                }
            }
            catch (Exception ex)
            {
                // Any registry or UI error is shown in a box, and this can repeat on every 100 ms
                // tick.
                MessageBox.Show(ex.Message);
            }
        }

        #endregion

        #region 按键

        /// <summary>
        /// Directory.CreateDirectory does nothing when the directory already exists, so calling
        /// this repeatedly is harmless.
        /// </summary>
        private static void CreateDirectory(string dir)
        {
            if (!File.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Swaps out the first merged resource dictionary of the application, so App resources must
        /// already contain at least one merged dictionary, or the indexer throws.
        /// </summary>
        private static void LoadLangFile(string langfileName)
        {
            var collection = System.Windows.Application.Current.Resources.MergedDictionaries;
            collection[0] = new ResourceDictionary {Source = new Uri(langfileName, UriKind.RelativeOrAbsolute)};
        }

        /// <summary>
        /// Applies the stored language without saving it. It sets the same strings as
        /// LangChange_SelectionChanged, which also writes the choice to Config.xml. For a selLang
        /// outside 0–2, none of the message fields are set.
        /// </summary>
        private void LoadLanguage()
        {
            LangChange.SelectedIndex = selLang;

            switch (selLang)
            {
                case 0:
                    LoadLangFile(@".\lang\zh-cn.xaml");
                    msgChooseWave = "请选择需校验的波长!";
                    msgUsingThre = "{0} 个数据正在使用该阈值\r\n，是否需要修改该阈值?";
                    msgSetSuccess = "设置成功!";
                    msgConnectPort = "连接";
                    msgDisConnectPort = "断开连接";
                    msgChooseDelete = "请选择需删除行!";
                    msgConfirmDelete = "确认删除?";
                    msgConfirmClearData = "确认清空当前测试记录?";
                    msgCoverThre = "仪表阈值将会被当前阈值覆盖,是否继续?";
                    msgDestAddr = "目标地址:";
                    msgConnectSuccess = "连接成功!";
                    msgCalComplete = "校准完成!";
                    msgResetFactory = "恢复出厂设置成功!";
                    msgConfirmResetFactory = "确认恢复出厂设置?";
                    msgNoTestData = "当前无测试数据!";
                    msgDataUploadOver = "数据上传完成!";

                    // resPass, resFail and resWarn are both the text shown in result cells and the
                    // values GetTestRes returns, which cmd_updata compares to combine the three
                    // wavelength results.
                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";

                    // The connect button text follows the current link state, so switching
                    // language while connected keeps it showing "disconnect".
                    if (isLink)
                    {
                        Connect.Content = "断开连接";
                    }
                    else
                    {
                        Connect.Content = "连接";
                    }
                    break;
                case 1:
                    LoadLangFile(@".\lang\en-us.xaml");
                    msgChooseWave = "Please select the wavelength which need to check!";
                    msgUsingThre = "{0} Data is using the threshold\r\n，Do you need to change the threshold?";
                    msgSetSuccess = "Set successfully!";
                    msgConnectPort = "Connect";
                    msgDisConnectPort = "Disconnect";
                    msgChooseDelete = "Please choose a line to be deleted!";
                    msgConfirmDelete = "Confirm Delete this data?";
                    msgConfirmClearData = "Confirm Clear All Test datas?";
                    msgCoverThre = "The instrument threshold will be covered by the current threshold, whether to continue?";
                    msgDestAddr = "DestAddress:";
                    msgConnectSuccess = "Connect Successful!";
                    msgCalComplete = "Calibration Complete!";
                    msgResetFactory = "Restore factory settings successfully！";
                    msgConfirmResetFactory = "Confirm recovery factory set?";
                    msgNoTestData = "There is no test data!";
                    msgDataUploadOver = "Test Data Upload Over!";

                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";

                    if (isLink)
                    {
                        Connect.Content =  "DisConnect";
                    }
                    else
                    {
                            Connect.Content= "Connect";
                    }
                    break;
                case 2:
                    LoadLangFile(@".\lang\sp.xaml");
                    msgChooseWave = "Por favor seleccionar la longitud de onda que desea revisar!";
                    msgUsingThre = "{0} Se está usando este umbral \r\n，desea cambiar este?";
                    msgSetSuccess = "Configuraciónexitosa!";
                    msgConnectPort = "Conectar";
                    msgDisConnectPort = "Desconectar";
                    msgChooseDelete = " Por favor escoger una línea para ser borrada!";
                    msgConfirmDelete = "Confirma borrar este resultado?";
                    msgConfirmClearData = "Confirma borrar todos los resultados?";
                    msgCoverThre = "El umbral será cambiado por el presente valor, desea continuar?";
                    msgDestAddr = "Dirección de destino";
                    msgConnectSuccess = "Conexiónexitosa!";
                    msgCalComplete = "Calibrado con !";
                    msgResetFactory = "Restauración de la configuración de fábrica exitosa!";
                    msgConfirmResetFactory = "Desea recuperar la configuración de fábrica?";
                    msgNoTestData = "No hay resultados de prueba!";
                    msgDataUploadOver = "Resultados cargados!";

                    resPass = "Pasa";
                    resFail = "Falla";
                    resWarn = "Adv";

                    if (isLink)
                    {
                        Connect.Content = "Desconectado ";
                    }
                    else
                    {
                        Connect.Content = "Conexión ";
                    }
                    break;

            }
        }

        /// <summary>
        /// Sends the zero command with no payload; cmd_zero shows the device's reply.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            portDecode.send_cmd((byte) CMDS.CMD_PUSH_ZERO, null, 0);
        }

        /// <summary>
        /// Calibrates the first wavelength to the value typed in TbWaveA. Nothing is sent while
        /// unlinked or when the box is empty.
        /// </summary>
        private void CalibrationWave1_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
            {
                return;
            }

            if (TbWaveA.Text == "")
            {
                return;
            }
            try
            {
                // float.Parse uses the current culture; non-numeric text raises the
                // FormatException caught below.
                float j = float.Parse(TbWaveA.Text);

                byte[] entxdata = new byte[100];

                // The first two payload bytes are fixed per wavelength button and are sent
                // unchanged; the other two calibration buttons use different pairs.
                entxdata[0] = 0x10;

                entxdata[1] = 0x13;

                // Four bytes of the float go at offsets 2–5, which makes the six-byte payload.
                ByteConvertHelper.Object2Bytes(j).CopyTo(entxdata, 2);

                if (bFactoryMode)
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_DEF_CAL, entxdata, 6);
                }
                else
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_CAL, entxdata, 6);
                }
            }
            catch (FormatException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same steps as CalibrationWave1_Click, using TbWaveB and its own two leading bytes.
        /// </summary>
        private void CalibrationWave2_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
            {
                return;
            }

            if (TbWaveB.Text == "")
            {
                return;
            }
            try
            {
                float j = float.Parse(TbWaveB.Text);
                byte[] entxdata = new byte[100];

                entxdata[0] = 0x90;

                entxdata[1] = 0x14;

                ByteConvertHelper.Object2Bytes(j).CopyTo(entxdata, 2);

                if (bFactoryMode)
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_DEF_CAL, entxdata, 6);
                }
                else
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_CAL, entxdata, 6);
                }
            }
            catch (FormatException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same steps as CalibrationWave1_Click, using TbWaveC and its own two leading bytes.
        /// </summary>
        private void CalibrationWave3_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
            {
                return;
            }

            if (TbWaveC.Text == "")
            {
                return;
            }
            try
            {
                float j = float.Parse(TbWaveC.Text);

                byte[] entxdata = new byte[100];

                entxdata[0] = 0x50;

                entxdata[1] = 0x15;

                ByteConvertHelper.Object2Bytes(j).CopyTo(entxdata, 2);

                if (bFactoryMode)
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_DEF_CAL, entxdata, 6);
                }
                else
                {
                    portDecode.send_cmd((byte) CMDS.CMD_PUSH_CAL, entxdata, 6);
                }
            }
            catch (FormatException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing when the table is empty or the user cancels. The local rows are cleared
        /// before the device is told.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (dtTestData.Rows.Count == 0)
                return;

            var result = MessageBox.Show(msgConfirmClearData, Caption, MessageBoxButton.OKCancel,
                 MessageBoxImage.Warning);
            if (result != MessageBoxResult.OK) return;
            dtTestData.Clear();

            var entxdata = new byte[100];
            // Delete_Click puts a record number in these two bytes; here both are 0xFF.
            entxdata[0] = 0xFF;
            entxdata[1] = 0xFF;
            portDecode.send_cmd((byte) CMDS.CMD_PUSH_DEL, entxdata, 2);
        }

        #endregion

        #region 接收数据

        /// <summary>
        /// Shows the two-byte little-endian value from the reply in hex ahead of the completion
        /// text; bytes 0x34, 0x12 give 0x1234, shown as "1234".
        /// </summary>
        private void cmd_cal(byte[] arg, byte addr)
        {
            var lambda = arg[0] + arg[1] * 256;

            Dispatcher.Invoke((Action) (() =>
                {
                    MessageBox.Show(lambda.ToString("x") + msgCalComplete, Caption, MessageBoxButton.OK);
                }
                ));

        }

        /// <summary>
        /// Confirmation for CommonPowerCal_Click; the payload is not read.
        /// </summary>
        private void cmd_comcal(byte[] arg, byte addr)
        {

            Dispatcher.Invoke((Action)(() =>
            {
                MessageBox.Show(msgCalComplete, Caption, MessageBoxButton.OK);
            }
             ));
        }

        /// <summary>
        /// Shows msgResetFactory when the device sends CMD_PUSH_DEF_CAL; the payload is not read.
        /// </summary>
        private void cmd_def_cal(byte[] arg, byte addr)
        {

            Dispatcher.Invoke((Action) (() =>
                {
                    MessageBox.Show(msgResetFactory, Caption, MessageBoxButton.OK);
                }
                ));
        }

        private void cmd_del_record(byte[] arg, byte addr)
        {

        }

        /// <summary>
        /// Sends the PC clock to the device as five bytes: years since 2000, then month, day, hour
        /// and minute. A year of 2000+n goes out as n.
        /// </summary>
        private void SendSetTime()
        {
            var arg = new byte[256];
            var dt = DateTime.Now;
            var year = (byte) (dt.Year - 2000);
            var month = (byte) dt.Month;
            var day = (byte) dt.Day;
            var hour = (byte) dt.Hour;
            var min = (byte) dt.Minute;

            arg[0] = year;
            arg[1] = month;
            arg[2] = day;
            arg[3] = hour;
            arg[4] = min;

            portDecode.send_cmd((byte) CMDS.CMD_SET_TIME, arg, 5);
        }

        /// <summary>
        /// Reply to the link request. isLink is set before the message box is invoked, because
        /// Connect_Click checks it after waiting 300 ms. The clock is pushed first.
        /// </summary>
        private void cmd_link(byte[] arg, byte addr)
        {
            SendSetTime();
            isLink = true;
            var addrStr = string.Format("{0}{1}\r\n{2}", msgDestAddr, addr, msgConnectSuccess);
            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), new object[] {addrStr});     
            var user = string.Empty;

            if (arg == null)
                return;

            // Payload layout: ten single-byte characters, then Int16 year, month and day at
            // offsets 10, 12 and 14, an Int16 count at 16, and count Int16 wavelengths starting at
            // 18. For example, a count of 2 reads offsets 18 and 20.
            for (var i = 0; i < 10; i++)
            {
                user += (char) arg[i];
            }

            var u16Year = BitConverter.ToInt16(arg, 10);
            var u16Month = BitConverter.ToInt16(arg, 12);
            var u16Day = BitConverter.ToInt16(arg, 14);
            var u16Count = BitConverter.ToInt16(arg, 16);
            var opmWaveList = new ObservableCollection<short>();
            for (var j = 0; j < u16Count; j++)
            {
                opmWaveList.Add(BitConverter.ToInt16(arg, 18 + 2 * j));
            }
            // The three date fields become the version text, e.g. 1, 2, 3 gives "1.2.3".
            person.Version = string.Format("{0}.{1}.{2}", u16Year, u16Month, u16Day);
            user = user.Trim('\0');
            person.OpmWaveList = opmWaveList;
            person.Com_address = addr;
        }

        /// <summary>
        /// Live reading reply: three wavelength powers as floats at offsets 2, 6 and 10, a fourth
        /// power at 14 and an Int16 wavelength at 18. The first two bytes are skipped.
        /// </summary>
        private void cmd_read_dbm(byte[] arg, byte addr)
        {
            var lambda0 = BitConverter.ToSingle(arg, 2);
            var lambda1 = BitConverter.ToSingle(arg, 6);
            var lambda2 = BitConverter.ToSingle(arg, 10);
            var opmValue = BitConverter.ToSingle(arg, 14);
            var opmWave = BitConverter.ToInt16(arg, 18);


            double wave1,wave2,wave3,waveOpm;
            // Values are rounded to two decimals before the "dBm" suffix, e.g. -12.3456 becomes
            // "-12.35dBm".
            wave1 = Math.Round(lambda0, 2);
            wave2 = Math.Round(lambda1, 2);
            wave3 = Math.Round(lambda2, 2);
            waveOpm = Math.Round(opmValue, 2);

            person.Wave1Value = string.Format("{0}dBm", wave1);
            person.Wave2Value = string.Format("{0}dBm", wave2);
            person.Wave3Value = string.Format("{0}dBm", wave3);
            person.OpmWave = opmWave.ToString();
            person.OpmValue = string.Format("{0}dBm", waveOpm);
        
        }
        /// <summary>
        /// Stores one threshold record. A reply whose Int16 record number at offset 0 is not the
        /// one being requested is dropped, so repeated replies from the resent request fill each
        /// row only once.
        /// </summary>
        private void cmd_readthr(byte[] arg, byte addr)
        {
            if (arg == null)
                return;

            var sn = BitConverter.ToInt16(arg, 0);

            if (sn != threDataIndex)
                return;

            for (var i = 0; i < 9; i++)
            {
                // Nine floats from offset 12 in steps of 4; the last one (i = 8) occupies bytes
                // 44–47. They are kept as strings for the grid.
                var wave = BitConverter.ToSingle(arg, 12 + i*4);

                threshold[threDataIndex - 1, i] = Convert.ToString(wave).Trim();
            }

            threshold[threDataIndex - 1, 10] = Convert.ToString(sn);
            // The name is the ten bytes after the record number, decoded with the system's default
            // ANSI code page and trimmed of whitespace.
            threshold[threDataIndex - 1, 11] = Encoding.Default.GetString(arg, 2, 10).Trim();
            threDataIndex++;
        }

        /// <summary>
        /// Reply to the request sent when a threshold cell starts editing. The Int16 at offset 2
        /// counts the records using that threshold; nothing is shown when it is zero or negative.
        /// </summary>
        private void cmd_relatethr(byte[] arg, byte addr)
        {

            if (arg == null)
                return;

            var ret = BitConverter.ToInt16(arg, 2);


            if (ret <= 0)
                return;
            var msg = string.Format(msgUsingThre, ret);
            Dispatcher.Invoke((Action)(() =>
                {
                    var result = MessageBox.Show(msg, Caption, MessageBoxButton.OKCancel,
                        MessageBoxImage.Question);
                }
                ));
        }

        /// <summary>
        /// Shows the Int16 at offset 0 of the reply as text.
        /// </summary>
        private void cmd_set_addr(byte[] arg, byte addr)
        {
            var destAddr = BitConverter.ToInt16(arg, 0).ToString();
            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), new object[] {destAddr});
        }

        /// <summary>
        /// Confirms a threshold write. Only the first byte is compared, against selectRow + 1. On a
        /// match the row selection is cleared and dTimer stops resending txBuff.
        /// </summary>
        private void cmd_set_thr(byte[] arg, byte addr)
        {

            if (arg == null)
                return;

            var sn = arg[0];

            if (sn != selectRow + 1)
                return;

            selectRow = -1;
            isSendSetThr = false;

            Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), new object[] {msgSetSuccess});
        }

        /// <summary>
        /// Grades one value against {pass, alarm, invalid} limits. With limits {-8, -25, -28}: -20
        /// is pass (-25 ≤ v &lt; -8), -26 is warn (-28 ≤ v &lt; -25), and both -30 and -5 are fail.
        /// </summary>
        private string GetTestRes(double value, double[] limit)
        {

            if (value >= limit[ALARM] && value < limit[PASS])
            {
                return resPass;
            }
            else if (value >= limit[INVALID] && value < limit[ALARM])
            {
                return resWarn;
            }
            return resFail;
        }

        /// <summary>
        /// Handles one uploaded record. testDataIndex is incremented first, so the next tick
        /// requests the following record, and the new row's serial number is that incremented
        /// value.
        /// </summary>
        private void cmd_updata(byte[] arg, byte addr)
        {
            testDataIndex++;

            // An empty reply ends the upload. If the first reply is empty, testDataIndex is 1 here
            // and "no data" is shown; after n records it is n + 1, and "upload over" is shown.
            if (arg == null)
            {
                isSendUpData = false;

                if (testDataIndex > 1)
                {
                    Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), new object[] { msgDataUploadOver });
                }
                else
                {
                    Dispatcher.Invoke(new MessageShowDelegate(MessageInfoImage), new object[] { msgNoTestData});
                }
                return;
            }

            var originTime = new DateTime(2000, 1, 1, 0, 0, 0);
            // Record layout: three floats at 0, 4 and 8 (rounded to one decimal), threshold number
            // at 12, then years since 2000, month, day, hour and minute at 13–17, and an
            // eight-byte ASCII name from 19.
            dW1Value = Math.Round(BitConverter.ToSingle(arg, 0), 1);
            dW2Value = Math.Round(BitConverter.ToSingle(arg, 4), 1);
            dW3Value = Math.Round(BitConverter.ToSingle(arg, 8), 1);
            byte thr_num = arg[12];
            var tmpDt = originTime.AddYears(arg[13]);
            // Month and day are one-based, so 1 is subtracted before adding; a month byte of 1
            // adds nothing to January.
            tmpDt = tmpDt.AddMonths(arg[14] - 1);
            tmpDt = tmpDt.AddDays(arg[15] - 1);
            tmpDt = tmpDt.AddHours(arg[16]);
            originTime = tmpDt.AddMinutes(arg[17]);
            var dataName = Encoding.ASCII.GetString(arg, 19, 8);
            var threNum = string.Empty;
            var testRes = string.Empty;
            var threName = string.Empty;
            var wResult = new ObservableCollection<string>();

            for (var i = 0; i < 10; i++)
            {//检测是否有相应阈值
                var sn = threshold[i, 10];
                for (var j = 0; j < 3; j++)
                {
                    w1Limit[j] = Convert.ToDouble(threshold[i, j]);
                    w2Limit[j] = Convert.ToDouble(threshold[i, j + 3]);
                    w3Limit[j] = Convert.ToDouble(threshold[i, j + 6]);
                }
                if (thr_num.ToString().Equals(sn))
                {
                    threNum = thr_num.ToString();
                    // The name is taken from row thr_num - 1, i.e. by number rather than by the
                    // matching loop position.
                    threName = threshold[thr_num - 1, 11];
                    var w1Res = GetTestRes(dW1Value, w1Limit);
                    var w2Res = GetTestRes(dW2Value, w2Limit);
                    var w3Res = GetTestRes(dW3Value, w3Limit);
                    wResult.Add(w1Res);
                    wResult.Add(w2Res);
                    wResult.Add(w3Res);
                    // Combined result: pass only if all three pass, warn if none fails, otherwise
                    // fail.
                    if (w1Res == resPass && w2Res == resPass && w3Res == resPass)
                    {
                        testRes = resPass;
                    }
                    else if (w1Res != resFail && w2Res != resFail && w3Res != resFail)
                    {
                        testRes = resWarn;
                    }
                    else
                    {
                        testRes = resFail;
                    }
                   
                }
               
            }
            // A row is added only when exactly one threshold matched. With no match, or with two
            // matching rows giving six results, the record is not shown, although testDataIndex
            // has still advanced.
            if (wResult.Count == 3)
            {
                var w1Str = string.Format("{0} ({1})", dW1Value, wResult[0]);
                var w2Str = string.Format("{0} ({1})", dW2Value, wResult[1]);
                var w3Str = string.Format("{0} ({1})", dW3Value, wResult[2]);
                // Value order must match the column order in LoadLvData, since the values are
                // assigned by position.
                List<object> entxList = new List<object>()
                {
                    testDataIndex,
                    dataName, w1Str, w2Str, w3Str, threNum, threName, testRes,
                   originTime
                };
                var dr = dtTestData.NewRow();
                for (var i = 0; i < entxList.Count; i++)
                {
                    dr[i] = entxList[i];
                }
                // Adding the row and scrolling to the newest item happen on the UI thread because
                // the list view is bound to dtTestData.
                Dispatcher.Invoke((Action)(() =>
                    {
                        dtTestData.Rows.Add(dr);
                        var len = LvUpLoadData.Items.Count;
                        LvUpLoadData.ScrollIntoView(LvUpLoadData.Items[len - 1]);
                    }
                ));
            }
        }

        private void cmd_set_time(byte[] arg, byte addr)
        {

        }

        /// <summary>
        /// The reply must hold 32 Int32 values (128 bytes). They are shown in four labelled groups
        /// of eight, in payload order.
        /// </summary>
        private void cmd_zero(byte[] arg, byte addr)
        {
            var zeroValues = new int[32];

            string retStr = null;

            for (var i = 0; i < 32; i++)
            {
                zeroValues[i] = BitConverter.ToInt32(arg, 4 * i);
            }

            retStr += "1310 zero ";
            for (var i = 0; i < 8; i++)
            {
                retStr += zeroValues[i] + "  ";
            }
            retStr += "\r\n 1490 zero ";

            for (var i = 0; i < 8; i++)
            {
                retStr += zeroValues[8 + i] + "  ";
            }
            retStr += "\r\n 1550 zero ";
            for (var i = 0; i < 8; i++)
            {
                retStr += zeroValues[16 + i] + "  ";
            }

            retStr += "\r\n OPM zero ";
            for (var i = 0; i < 8; i++)
            {
                retStr += zeroValues[24 + i] + "  ";
            }

            Dispatcher.Invoke((Action)(() =>
            {
                MessageBox.Show(retStr, Caption, MessageBoxButton.OK);
            }
            ));
        }
        #endregion

        #region 按钮操作
        /// <summary>
        /// Toggles the link. Disconnecting only closes the port and resets the button; connecting
        /// opens the port, sends the link command and waits for cmd_link.
        /// </summary>
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (isLink)
            {
                portDecode.sys_port.Close();
                isLink = false;
                Connect.Content = msgConnectPort;
            }
            else
            {
                // PortName is assigned only while the port is closed. If assigning it fails, the
                // error is shown and Open is still tried with the previous name.
                if (!portDecode.sys_port.IsOpen)
                {
                    try
                    {
                        portDecode.sys_port.PortName = CboPortName.Text;
                    }
                    catch (Exception ez)
                    {
                        MessageBox.Show(ez.Message);
                    }
                }
                try
                {
                    portDecode.sys_port.Open();

                    portDecode.send_cmd((byte) CMDS.CMD_LINK, null, 0);

                    // Blocks the UI thread for 300 ms. cmd_link must set isLink within that time,
                    // or the port is closed again and nothing else changes.
                    Thread.Sleep(300);
                    if (!isLink)
                    {
                        portDecode.sys_port.Close();
                        return;
                    }
                    // Polling starts only after a confirmed link.
                    dTimer.IsEnabled = true;
                    Connect.Content = msgDisConnectPort;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void datagrid1_LoadingRow(object sender, DataGridRowEventArgs e)
        {

        }

        /// <summary>
        /// Removes the selected record locally, then asks the device to delete the same record,
        /// identified by the SerialNum column converted to UInt16 and sent as two bytes.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (dtTestData.Rows.Count == 0)
                return;
            var dr =
                    (DataRowView)LvUpLoadData.SelectedItem;

            if (dr == null)
            {
                MessageWarnImage(msgChooseDelete);
                return;
            }
            var result = MessageWarnImage(msgConfirmDelete);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }
            var records = dr.Row.ItemArray;
            var index = records[0];
            dtTestData.Rows.Remove(dr.Row);

            var entxData = new byte[100];
            var sn = BitConverter.GetBytes(Convert.ToUInt16(index));
            entxData[0] = sn[0];//sn1
            entxData[1] = sn[1];//sn2
            portDecode.send_cmd((byte) CMDS.CMD_PUSH_DEL, entxData, 2);
        }

        /// <summary>
        /// Asks for confirmation, then sends CMD_BEGIN_DEF_CAL with an empty payload; the one-byte
        /// array is not sent because the count is 0.
        /// </summary>
        private void FactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
            {
                return;
            }
            var result = MessageWarnImage(msgConfirmResetFactory);
            if (result == MessageBoxResult.Cancel)
            {
                return;
            }

            var entxData = new byte[1];
            portDecode.send_cmd((byte) CMDS.CMD_BEGIN_DEF_CAL, entxData, 0);
        }

        /// <summary>
        /// Same request as Button_Click_2: the zero command without payload.
        /// </summary>
        private void RemoveDarkCurrent_Click(object sender, RoutedEventArgs e)
        {
            portDecode.send_cmd((byte) CMDS.CMD_PUSH_ZERO, null, 0);
        }

        /// <summary>
        /// Copies the rows in list view order into a new table with headers in the selected
        /// language, then writes it to a user-chosen .xls file through ExcelHelper.
        /// </summary>
        private void SaveData_Click(object sender, RoutedEventArgs e)
        {
            var rowsCount = LvUpLoadData.Items.Count;
            if (rowsCount == 0)
            {
                return;
            }
            var  rowViews = new DataRowView[rowsCount];
            var dtSaveData = new DataTable();
            var colNames = new List<string>();
            switch (LangChange.SelectedIndex)
            {
                case 1:
                    colNames.Add("Number");
                    colNames.Add("DataName");
                    colNames.Add("ONT:1310nm");
                    colNames.Add("OLT:1490nm");
                    colNames.Add("VIDEO:1550nm");
                    colNames.Add("ThresholdNumber");
                    colNames.Add("ThresholdName");
                    colNames.Add("DataLevel");
                    colNames.Add("DateTime");
                    break;
                case 0:
                    colNames.Add("序号");
                    colNames.Add("数据名称");
                    colNames.Add("ONT:1310nm");
                    colNames.Add("OLT:1490nm");
                    colNames.Add("VIDEO:1550nm");
                    colNames.Add("阈值序号");
                    colNames.Add("阈值名称");
                    colNames.Add("数据等级");
                    colNames.Add("日期时间");
                    break;
                case 2:
                    colNames.Add("Resultado No");
                    colNames.Add("Nombre");
                    colNames.Add("ONT:1310nm");
                    colNames.Add("OLT:1490nm");
                    colNames.Add("VIDEO:1550nm");
                    colNames.Add("Umbral No.");
                    colNames.Add("Nombre Umbral");
                    colNames.Add("Veredicto");
                    colNames.Add("Fecha/Hora");
                    break;
            }
                
                foreach (var name in colNames)
                {
                    dtSaveData.Columns.Add(name);

                }
                // Row values are added by position, so the nine headers must follow the column
                // order of dtTestData.
                for (var i = 0; i < rowsCount; i++)
                {
                    rowViews[i] = LvUpLoadData.Items[i] as DataRowView;
                    if (rowViews[i] == null)
                        continue;
                    var records = rowViews[i].Row.ItemArray;
                    dtSaveData.Rows.Add(records);
                }

                // The proposed file name is the current time as yyyyMMddHHmmss.
                var strDate = DateTime.Now.ToString("yyyyMMddHHmmss");

                var curpath = System.Windows.Forms.Application.StartupPath;
                // Makes sure the Save folder exists so the dialog can open there.
                CreateDirectory(SaveDirPath);

                System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();

                saveFileDialog.InitialDirectory = curpath + "\\Save";

                saveFileDialog.Filter = "excel files (*.xls)|*.xls";

                saveFileDialog.FilterIndex = 2;

                saveFileDialog.RestoreDirectory = true;

                saveFileDialog.FileName = strDate; //文件名


                var ret = saveFileDialog.ShowDialog();
                if (ret == System.Windows.Forms.DialogResult.Cancel)
                {
                    return;
                }
                var sPath = saveFileDialog.FileName;
                ExcelHelper.DataTableToExcel(dtSaveData, "", sPath);
        }

        /// <summary>
        /// Builds the write-threshold frame from the selected grid row; it is sent later by dTimer.
        /// With no row selected, selectRow is -1, Rows[-1] throws IndexOutOfRangeException, and the
        /// error is shown.
        /// </summary>
        private void SetThreshold(object sender , RoutedEventArgs e)
        {
            try
            {
                var result = MessageWarnImage(msgCoverThre);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
                selectRow = DgThreshold.SelectedItem == null ? -1 : dtThreData.Rows.IndexOf(((DataRowView) DgThreshold.SelectedItem).Row);
                txBuff = new byte[256];
                var sn = Convert.ToInt16(dtThreData.Rows[selectRow]["SN"]);
                var snbuff = BitConverter.GetBytes(sn);
                // Frame layout: Int16 record number at bytes 0–1, ten name bytes at 2–11, nine
                // floats at 12–47, matching what cmd_readthr reads back.
                Array.Copy(snbuff, 0, txBuff, 0, 2);

                var str = dtThreData.Rows[selectRow]["Name"].ToString();
                str = str.Trim();
                var len = str.Length;          
                for (var i = 0; i < len; i++)
                {
                    var c = str.ToCharArray();
                    txBuff[i + 2] = (byte)c[i];
                }
                // Short names are padded with spaces to ten bytes; "ABC" fills bytes 2–4 and
                // spaces fill bytes 5–11.
                if (len < 10)
                {
                    for (int i = 0; i < 10 - len; i++)
                    {
                        txBuff[2 + len + i] = (byte)32;
                    }
                }

                var threFloat = new float[9];
                for (var i = 0; i < 9; i++)
                {
                    try
                    {
                        // Grid columns 2–10 hold the nine limits. A non-numeric cell stops here
                        // before isSendSetThr is set, so nothing is sent.
                        threFloat[i] = Convert.ToSingle(dtThreData.Rows[selectRow][i + 2]);

                        var buff = BitConverter.GetBytes(threFloat[i]);
                        Array.Copy(buff, 0, txBuff, 12 + i * 4, 4);
                    }
                    catch (FormatException ez)
                    {
                        MessageBox.Show(ez.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                }
                // From here dTimer resends txBuff every tick until cmd_set_thr sees the matching
                // confirmation.
                isSendSetThr = true;

            }
            catch (IndexOutOfRangeException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region 更新ListView

        /// <summary>
        /// Creates the test-record table. The columns are string-typed by default, and their order
        /// is the position order used by cmd_updata and SaveData_Click; the first column is the
        /// record number that Delete_Click sends.
        /// </summary>
        private void LoadLvData()
        {
            lvColumnName = new List<string>
                {
                    "SerialNum",
                    "DataName",
                    "W1Ont",
                    "W2Olt",
                    "W3Video",
                    "ThreNum",
                    "ThreName",
                    "TestResult",
                    "CurTime"

                };
            dtTestData = new DataTable();

            foreach (var name in lvColumnName)
            {
                dtTestData.Columns.Add(name);

            }
            LvUpLoadData.ItemsSource = dtTestData.DefaultView;
        }


        /// <summary>
        /// Creates the threshold grid table. Columns 2–10 correspond to threshold array columns
        /// 0–8, so UpThresholdData and SetThreshold can address limits by position.
        /// </summary>
        private void LoadDgThreshold()
        {
            dgColumnName = new List<string>
                {
                    "SN",
                    "Name",
                    "W1Pass",
                    "W1Alarm",
                    "W1Invalid",
                    "W2Pass",
                    "W2Alarm",
                    "W2Invalid",
                    "W3Pass",
                    "W3Alarm",
                    "W3Invalid",
                };

            dtThreData = new DataTable();

            foreach (var name in dgColumnName)
            {
                dtThreData.Columns.Add(name, typeof(string));
            }

            DgThreshold.ItemsSource = dtThreData.DefaultView;
        }

        /// <summary>
        /// Starts a full upload: thresholds are read first, and isUpTestData makes UpThresholdData
        /// start the record upload once they are in, so every record can be graded.
        /// </summary>
        private void UpData_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            tabControl.SelectedIndex = 0;
            dtThreData.Rows.Clear();
            isSendReadThr = true;
            isUpTestData = true;
        }

        /// <summary>
        /// Reads the ten thresholds only, showing the threshold tab.
        /// </summary>
        private void UpThreshold_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
                return;
            tabControl.SelectedIndex = 1;
            dtThreData.Rows.Clear();
            isSendReadThr = true;
        }

        public delegate void UpMessageBox();

        public delegate void UpThreDelegate();

        /// <summary>
        /// Runs on the UI thread after all ten records have matched in cmd_readthr, and copies the
        /// threshold array into the grid.
        /// </summary>
        private void UpThresholdData()
        {
            for (var i = 0; i < 10; i++)
            {
                var dr = dtThreData.NewRow();
                dr["SN"] = threshold[i, 10];
                dr["Name"] = threshold[i, 11];
                for (var j = 0; j < 9; j++)
                {
                    dr[2 + j] = threshold[i, j];
                }

                dtThreData.Rows.Add(dr);
            }

            // Only an upload started by UpData_Click continues here: the old records are cleared
            // and the record requests start from number 0.
            if (isUpTestData)
            {
                dtTestData.Clear();
                isSendUpData = true;
                testDataIndex = 0;
                isUpTestData = false;
            }
        }

        #endregion

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the whole process, not just the window.
            Environment.Exit(0);

        }

        /// <summary>
        /// Same language switch as LoadLanguage, plus writing the chosen index to Config.xml so
        /// LoadXmlDoc restores it at the next start.
        /// </summary>
        private void LangChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isSelectChanged)
                return;
            var path = "Setting/Language";

           switch (LangChange.SelectedIndex)
            {
                case 0:
                    LoadLangFile(@".\lang\zh-cn.xaml");
                    msgChooseWave = "请选择需校验的波长!";
                    msgUsingThre = "{0} 个数据正在使用该阈值\r\n，是否需要修改该阈值?";
                    msgSetSuccess = "设置成功!";
                    msgConnectPort = "连接";
                    msgDisConnectPort = "断开连接";
                    msgChooseDelete = "请选择需删除行!";
                    msgConfirmDelete = "确认删除?";
                    msgConfirmClearData = "确认清空当前测试记录?";
                    msgCoverThre = "仪表阈值将会被当前阈值覆盖,是否继续?";
                    msgDestAddr = "目标地址:";
                    msgConnectSuccess = "连接成功!";
                    msgCalComplete = "校准完成!";
                    msgResetFactory = "恢复出厂设置成功!";
                    msgConfirmResetFactory = "确认恢复出厂设置?";
                    msgNoTestData = "当前无测试数据!";
                    msgDataUploadOver = "数据上传完成!";

                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";

                    if (isLink)
                    {
                        Connect.Content = "断开连接";
                    }
                    else
                    {
                        Connect.Content = "连接";
                    }
                    XmlHelper.Update(XmlPath, path, "0");
                    break;
                case 1:
                    LoadLangFile(@".\lang\en-us.xaml");
                    msgChooseWave = "Please select the wavelength which need to check!";
                    msgUsingThre = "{0} Data is using the threshold\r\n，Do you need to change the threshold?";
                    msgSetSuccess = "Set successfully!";
                    msgConnectPort = "Connect";
                    msgDisConnectPort = "Disconnect";
                    msgChooseDelete = "Please choose a line to be deleted!";
                    msgConfirmDelete = "Confirm Delete this data?";
                    msgConfirmClearData = "Confirm Clear All Test datas?";
                    msgCoverThre = "The instrument threshold will be covered by the current threshold, whether to continue?";
                    msgDestAddr = "DestAddress:";
                    msgConnectSuccess = "Connect Successful!";
                    msgCalComplete = "Calibration Complete!";
                    msgResetFactory = "Restore factory settings successfully！";
                    msgConfirmResetFactory = "Confirm recovery factory set?";
                    msgNoTestData = "There is no test data!";
                    msgDataUploadOver = "Test Data Upload Over!";

                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";

                    if (isLink)
                    {
                        Connect.Content =  "DisConnect";
                    }
                    else
                    {
                        Connect.Content = "Connect";
                    }
                    XmlHelper.Update(XmlPath, path, "1");
                    break;
                case 2:
                    LoadLangFile(@".\lang\sp.xaml");
                    msgChooseWave = "Por favor seleccionar la longitud de onda que desea revisar!";
                    msgUsingThre = "{0} Se está usando este umbral \r\n，desea cambiar este?";
                    msgSetSuccess = "Configuraciónexitosa!";
                    msgConnectPort = "Conectar";
                    msgDisConnectPort = "Desconectar";
                    msgChooseDelete = " Por favor escoger una línea para ser borrada!";
                    msgConfirmDelete = "Confirma borrar este resultado?";
                    msgConfirmClearData = "Confirma borrar todos los resultados?";
                    msgCoverThre = "El umbral será cambiado por el presente valor, desea continuar?";
                    msgDestAddr = "Dirección de destino";
                    msgConnectSuccess = "Conexiónexitosa!";
                    msgCalComplete = "Calibrado con !";
                    msgResetFactory = "Restauración de la configuración de fábrica exitosa!";
                    msgConfirmResetFactory = "Desea recuperar la configuración de fábrica?";
                    msgNoTestData = "No hay resultados de prueba!";
                    msgDataUploadOver = "Resultados cargados!";

                    resPass = "Pasa";
                    resFail = "Falla";
                    resWarn = "Adv";

                    if (isLink)
                    {
                        Connect.Content = "Desconectado ";
                    }
                    else
                    {
                        Connect.Content = "Conexión ";
                    }
                    XmlHelper.Update(XmlPath, path, "2");
                    break;

            }


        }

        /// <summary>
        /// The bound command is always available; running it toggles the connection through
        /// Connect_Click.
        /// </summary>
        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Connect_Click(this, null);
        }

        #region 公共光功率

        /// <summary>
        /// Calibrates the common power channel: a wavelength must be selected in the combo box and
        /// a number entered. The payload is the selected index, a zero byte, and four float bytes
        /// at 2–5.
        /// </summary>
        private void CommonPowerCal_Click(object sender, RoutedEventArgs e)
        {
            if (!isLink)
            {
                return;
            }
            if (cboCommonPower.SelectedIndex == -1)
            {
                MessageBox.Show(msgChooseWave, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (cboCommonPower.Text == "")
            {
                return;
            }

            if (tbCommonPower.Text == "")
            {
                return;
            }

            try
            {
                var entxdata = new byte[100];

                var dfPower = float.Parse(tbCommonPower.Text);

                var index = cboCommonPower.SelectedIndex;
                entxdata[0] = (byte)index;
                entxdata[1] = 0x00;


                ByteConvertHelper.Object2Bytes(dfPower).CopyTo(entxdata, 2);

                portDecode.send_cmd((byte)CMDS.CMD_PUSH_OPM , entxdata , 6);
            }
            catch (FormatException ex)
            {
                MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion


        /// <summary>
        /// When a threshold cell starts editing while linked, the device is asked how many records
        /// use that threshold; the row index sent here is zero-based. cmd_relatethr shows the
        /// answer.
        /// </summary>
        private void dgThreshold_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!isLink) return;
            var row = e.Row.GetIndex();
            var txbuff = new byte[100];
            txbuff[0] = (byte)row;
            txbuff[1] = 0x00;
            portDecode.send_cmd((byte)CMDS.CMD_PUSH_READrelatethr, txbuff, 2);
        }

        private void DgThreshold_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            
        }
    }

}

/*
 * Runs Modbus RTU master exchanges over one serial port for function codes 3, 4 and 16. Connect
 * opens the port and derives the silent interval from the baud rate. Request copies its arguments
 * into fields and starts a worker thread running Communication. That thread builds the frame
 * through DataFrameMake and SendMessageMake, sends it, and collects the reply until the line goes
 * quiet. It then checks the reply in DataAnalysis and raises DataReceived or ErrorReceived on the
 * worker thread. A Request made while the worker is alive is dropped, and Disconnect aborts the
 * worker before closing the port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace DorveLia
{
    public class DorveLia
    {
        #region オリジナルイベントハンドラーのデリゲードを宣言
        // 受信データイベントデリゲード
        public delegate void DataReceivedEventHandler(int FunctionCode, int RegisterNo,
           int RegisterQuantity, byte[] RegisterValue);
        // Modbusエラーイベントデリゲード
        public delegate void ErrorReceivedEventHandler(ErrCodeList ErrorCode);
        #endregion

        #region エラーコード
        /// <summary>
        /// Values 1 to 11 are exception codes a slave sends back. DataAnalysis casts the reply's
        /// exception byte straight into this type, so a byte with no named member still arrives, as
        /// an unnamed value. Codes from 1000 up come only from this class, and Connect returns
        /// these values as int, with 0 for success.
        /// </summary>
        public enum ErrCodeList : int
        {
            None = 0,
            IllegalFunction = 1,
            IllegalDataAddress = 2,
            IllegalDataValue = 3,
            SlaveDeviceFailure = 4,
            Acknowledge = 5,
            SlaveDeviceBusy = 6,
            MemoryParityError = 8,
            GatewayPathUnavailable = 10,
            GatewayTargetDeviceFailedToRespond = 11,
            BadPropatyData = 1000,
            BadPortOpen = 1010,
            BadPortInvalid = 1011,
            BadPortIsOpen = 1012,
            BadSendMessageMake = 1020,
            BadReceiveData = 1021,
            BadReceiveTimeout = 1022,
            NowBusy = 1030,
        }
        #endregion

        #region メンバ変数
        /// <summary>
        /// This is the worker for the current exchange, and it stays null until the first Request.
        /// IsBusy, Request and Disconnect all decide from its IsAlive state.
        /// </summary>
        private Thread ThreadCOM;

        // [コマンド引数用プロパティ用]
        private int m_DeviceAddress = 0;         // デバイスアドレス
        private int m_FunctionCode = 0;          // ファンクションコード
        private int m_RegisterNo = 0;            // レジスタNo（オフセットアドレス）
        private int m_RegisterQuantity = 0;      // レジスタ個数
        private int m_WriteByteCount = 0;        // 書込み用バイト数
        /// <summary>
        /// This is read only for function 16. Only the six-argument Request sets it and
        /// m_WriteByteCount, so the four-argument overload leaves the values from an earlier call
        /// in place.
        /// </summary>
        private byte[] m_WriteRegisterValues;    // 書込み用レジスタ値エリア

        // [通信データプロパティ用]
        private byte[] m_SendMessage;  // 送信データ 
        private byte[] m_ReceiveMessage;  // 受信データ 
        #endregion

        #region フィールド
        /// <summary>
        /// One SerialPort serves the object's whole lifetime; Connect reconfigures and reopens this
        /// same instance.
        /// </summary>
        private SerialPort m_SerialPort = new SerialPort();
        private DataConvertLibrary DataConvert = new DataConvertLibrary();
        #endregion

        #region イベント
        // 受信データイベント
        public event DataReceivedEventHandler DataReceived;
        // Modbusエラーイベント
        public event ErrorReceivedEventHandler ErrorReceived;
        #endregion

        // コンストラクタ
        public DorveLia()
        {
            // イベントハンドラーを空登録する
            // 利用側に逐次に通知するので、初回実行時の「オブジェクト参照 このインスタンスはありません。」を回避するため
            DataReceived += new DataReceivedEventHandler(
                (FunctionCode, RegisterNo, RegisterQuantity, RegisterValue) => { });
            // Both events always have an empty handler attached, so Communication can raise them
            // without a null check even when the caller subscribed nothing.
            ErrorReceived += new ErrorReceivedEventHandler(
                (ErrorCode) => { });

            // 受信バッファサイズ変更（メモリ破壊対策。シリアルポートの受信バッファが、受信データに対して小さいと発生するもよう）  
            m_SerialPort.ReceivedBytesThreshold = 1024 * 4;

        }

        #region プロパティ

        /// <summary>
        /// ポート名を取得します
        /// </summary>
        public string PortName
        {
            // These setters are empty, so assignments compile but are discarded. Port settings
            // change only through Connect, and the getters read the SerialPort directly.
            set { }
            get
            {
                return m_SerialPort.PortName;
            }
        }
        /// <summary>
        /// ボーレートを取得します
        /// </summary>
        public int Baudrate
        {
            set { }
            get
            {
                return m_SerialPort.BaudRate;
            }
        }
        /// <summary>
        /// パリティビットを取得します
        /// </summary>
        public Parity Parity
        {
            set { }
            get
            {
                return m_SerialPort.Parity;
            }
        }
        /// <summary>
        /// データビットを取得します
        /// </summary>
        public int DataBits
        {
            set { }
            get
            {
                return m_SerialPort.DataBits;
            }
        }
        /// <summary>
        /// ストップビットを取得します
        /// </summary>
        public StopBits StopBits
        {
            set { }
            get
            {
                return m_SerialPort.StopBits;
            }
        }
        /// <summary>
        /// 無通信時間（サイレントインターバル）[mS]を取得します
        /// </summary>
        private int m_SilentIntervalTime = 100;     //「サイレントインターバル」の設定値[正の整数:mS]   
        /// <summary>
        /// This is 100 ms until a successful Connect replaces it. Send and Receive sleep for it,
        /// and Receive also uses it to detect the end of a reply.
        /// </summary>
        public int SilentIntervalTime
        {
            set { }
            get
            {
                return m_SilentIntervalTime;
            }
        }
        /// <summary>
        /// Baudrate/8 is integer division done before the decimal conversion. At 9600 baud that
        /// gives 1200 characters per second; 1000/1200 rounds to 0.8 ms, times 3.5 is 2.8, and the
        /// ceiling gives 3 ms. A baud rate below 8 makes the divisor zero and the division throws.
        /// </summary>
        private int SilentInterval_Calc(int Baudrate)
        {

            // サイレントインターバルの計算
            // 3.5 character times = 情報パケットの間隔
            // [3.5 * 1character] = (1/Baudrate) * 8（data) * 3.5 = (8 * 3.5) / Baudrate

            decimal ClfWaitTime = Baudrate / 8;

            ClfWaitTime = Math.Round(1000M /
                 ClfWaitTime, 1);      // ボーレートから、1文字当たりの送受信に必要な時間を計算
            ClfWaitTime = Math.Ceiling(ClfWaitTime * 3.5M);  // サイレントインターバルは、1文字の時間×3.5倍。プログラムの間隔として、切り上げ

            // At very high rates the per-character time rounds to 0.0. At 230400 baud, 1000/28800
            // is about 0.035, which rounds to 0.0, so the result would be 0 and is raised to 1 ms.
            if (ClfWaitTime <= 0) ClfWaitTime = 1;

            return (int)ClfWaitTime;
        }




        /// <summary>
        /// データ受信完了判断のための受信バッファ無通信時間（サイレントインターバル不通時）を取得、設定します
        /// </summary>
        private int m_ReceiveWaitIntervalTime = 10; //データの受信完了判断のための開始時間[正の整数:mS]      
        /// <summary>
        /// This time is added to the silent interval before Receive treats a reply as complete. At
        /// 9600 baud with the default of 10, a reply ends after more than 13 ms without new bytes.
        /// </summary>
        public int ReceiveWaitIntervalTime
        {
            get
            {
                return m_ReceiveWaitIntervalTime;
            }
            set
            {
                m_ReceiveWaitIntervalTime = value;
            }
        }
        /// <summary>
        /// 送受信動作時に通信エラーによるコマンド無反応場合の処理の終了判断時間を取得、設定します
        /// </summary>
        private int m_CommunicationTimeout = 1000;  //「通信タイムアウト」の初期値[正の整数:mS]
        /// <summary>
        /// The clock starts in Receive just before its first sleep, so this limit covers that sleep
        /// but not Send's sleeps. It caps the whole reply, so a reply still arriving when the limit
        /// passes fails with BadReceiveTimeout.
        /// </summary>
        public int CommunicationTimeout
        {
            get
            {
                return m_CommunicationTimeout;
            }
            set
            {
                m_CommunicationTimeout = value;
            }
        }

        /// <summary>
        ///  接続完了状態を取得します
        /// </summary>
        public bool IsOpen
        {
            set { }
            get
            {
                return m_SerialPort.IsOpen;
            }
        }

        #endregion

        #region メソッド
        /// <summary>
        /// COMポートを接続状態に変更し かつ、ボーレートと、その他パラメータを指定します
        /// </summary>
        /// <param name="PortName">ポート名</param>
        /// <param name="Baudrate">ボーレート</param>
        /// <param name="Parity">パリティ</param>
        /// <param name="DataBits">データビット</param>
        /// <param name="StopBits">ストップビット</param>
        /// <returns>接続処理結果</returns>
        public int Connect(
            string PortName, int Baudrate, Parity Parity, int DataBits, StopBits StopBits)
        {

            int i_ClfReturn = 0;
            #region 接続が完了している場合画処理終了
            // An already open port is left untouched: the new arguments are ignored and
            // BadPortIsOpen is returned.
            if (m_SerialPort.IsOpen)
            {
                i_ClfReturn = (int)ErrCodeList.BadPortIsOpen;
                return i_ClfReturn;
            }
            #endregion

            #region シリアルポートのパラメータを設定
            // SerialPort setters throw on values they reject. Properties assigned before the
            // failing one keep their new values even though BadPropatyData is returned.
            try
            {
                // PortName
                m_SerialPort.PortName = PortName;
                // BoaudRate
                m_SerialPort.BaudRate = Baudrate;
                // Parity
                m_SerialPort.Parity = Parity;
                // DataBits
                m_SerialPort.DataBits = DataBits;
                // StopBit
                m_SerialPort.StopBits = StopBits;
            }
            catch
            {
                // プロパティに不正な値を指定したとき
                i_ClfReturn = (int)ErrCodeList.BadPropatyData;
                return i_ClfReturn;
            }
            #endregion

            #region シリアルポートの接続完了
            // The silent interval is recalculated only after Open succeeds; otherwise the old
            // value stays. ArgumentOutOfRangeException is caught ahead of ArgumentException
            // because it derives from it. Any other exception from Open reaches the caller.
            try
            {
                // 接続完了
                m_SerialPort.Open();

                // サイレントインターバルセット
                m_SilentIntervalTime = SilentInterval_Calc(m_SerialPort.BaudRate);
            }
            #region catch
            catch (ArgumentOutOfRangeException)
            {
                // PortNameプロパティの先頭文字がCOMで始まっていない
                i_ClfReturn = (int)ErrCodeList.BadPropatyData;

            }
            catch (ArgumentException)
            {
                // PortNameプロパティに COM プロパティがサポートする形式のポートの名前がない
                i_ClfReturn = (int)ErrCodeList.BadPropatyData;

            }
            catch (IOException)
            {
                // 接続対象のポートがオープンされていない
                i_ClfReturn = (int)ErrCodeList.BadPortInvalid;
            }
            catch (UnauthorizedAccessException)
            {

                // 接続対象のポートは使用中なので接続不可
                i_ClfReturn = (int)ErrCodeList.BadPortInvalid;
            }
            #endregion
            #endregion
            // Returns 0 when connected; otherwise returns an ErrCodeList value cast to int.
            return i_ClfReturn;
        }
        /// <summary>
        /// COMポートを未接続状態に変更します
        /// </summary>
        public void Disconnect()
        {
            // Nothing happens when the port is already closed, and that includes leaving any
            // worker alone.
            if (m_SerialPort.IsOpen)
            {
                //　スレッドが、通信中なら切断する
                if (ThreadCOM != null)
                {
                    if (ThreadCOM.IsAlive)
                    {
                        // The worker is stopped here before the port it reads from is closed.
                        ThreadCOM.Abort();
                    }
                }

                // ポートを閉じる
                m_SerialPort.Close();
            }
        }
        /// <summary>
        /// 通信を開始します（平仮名等対応版）
        /// </summary>
        /// <param name="DeviceAddress"></param>
        /// <param name="FunctionCode"></param>
        /// <param name="RegisterNo"></param>
        /// <param name="RegisterQuantity"></param>
        /// <param name="WriteByteCount"></param>
        /// <param name="WriteRegisterValue"></param>
        public void Request(
            int DeviceAddress,
            int FunctionCode,
            int RegisterNo,
            int RegisterQuantity,
            int WriteByteCount,
            byte[] WriteRegisterValue)
        {

            // 通信がスタンバイ中以外は、無視する
            if (ThreadCOM != null)
            {
                // A call made while an exchange runs returns without any event or error. The
                // caller must check IsBusy, or wait for an event, before asking again.
                if (ThreadCOM.IsAlive)
                {
                    return;
                }
            }

            // 引数をクラス変数へ退避
            m_DeviceAddress = DeviceAddress;
            // Arguments go into fields before the thread starts because Communication reads them
            // from there. The fields are written only when no worker is alive, so a running
            // exchange never sees them change. WriteByteCount must not exceed WriteRegisterValue's
            // length and must fit in one byte, since DataFrameMake copies that many bytes and
            // sends the count as a byte.
            m_FunctionCode = FunctionCode;
            m_RegisterNo = RegisterNo;
            m_RegisterQuantity = RegisterQuantity;
            m_WriteByteCount = WriteByteCount;
            m_WriteRegisterValues = WriteRegisterValue;

            // スレッド作成
            ThreadCOM = new Thread(Communication);

            // スレッド開始
            ThreadCOM.Start();


        }
        /// <summary>
        /// 通信を開始します
        /// </summary>
        /// <param name="DeviceAddress"></param>
        /// <param name="FunctionCode"></param>
        /// <param name="RegisterNo"></param>
        /// <param name="RegisterQuantity"></param>
        public void Request(
            int DeviceAddress,
            int FunctionCode,
            int RegisterNo,
            int RegisterQuantity)
        {

            // 通信がスタンバイ中以外は、無視する
            if (ThreadCOM != null)
            {
                if (ThreadCOM.IsAlive)
                {
                    return;
                }
            }

            // 引数をクラス変数へ退避
            m_DeviceAddress = DeviceAddress;
            // Only the fields used by functions 3 and 4 are set here; the write fields keep
            // whatever an earlier six-argument call stored.
            m_FunctionCode = FunctionCode;
            m_RegisterNo = RegisterNo;
            m_RegisterQuantity = RegisterQuantity;

            // スレッド作成
            ThreadCOM = new Thread(Communication);

            // スレッド開始
            ThreadCOM.Start();


        }
        /// <summary>
        /// 通信状態判別します
        /// </summary>
        public bool IsBusy
        {
            set { }
            get
            {
                bool Status = false;

                // This is true only while the worker thread is alive, and false before the first
                // Request.
                if (ThreadCOM != null)
                {
                    if (ThreadCOM.IsAlive)
                    {
                        Status = true;
                    }
                }
                return Status;
            }

        }
        /// <summary>
        /// Holds the last frame written to the port, CRC included; it stays null until an exchange
        /// gets past Send.
        /// </summary>
        public byte[] SendMessage
        {
            set { }
            get
            {
                return m_SendMessage;
            }
        }
        /// <summary>
        /// Holds the last complete reply, CRC included. It is set after Receive succeeds but before
        /// validation, so it can hold a reply that DataAnalysis then rejected.
        /// </summary>
        public byte[] ReceiveMessage
        {
            set { }
            get
            {
                return m_ReceiveMessage;
            }
        }
        /// <summary>
        /// コネクションが確立されている場合に、限ります（未接続時、利用不可）
        /// 受信バッファの容量を返します。
        /// 
        /// 受信処理内で受信バッファを受け取るまでに、時間が掛かり、段々と溜められていく可能性が不安のため。
        /// 0バイトでも受け取らない（使わない）
        /// 本来、デリゲードにてイベントメッセージを送信してから、1つ以上となるが、受け取らない
        /// </summary>
        public int ReceiveBufferCount
        {
            set { }
            get
            {
                int BuffCount = 0;
                // BytesToRead throws when the port is not open, and that case is reported as 0.
                // Receive's end-of-reply check treats that 0 the same as an empty buffer.
                try
                {
                    // 受信バッファ
                    BuffCount = m_SerialPort.BytesToRead;
                }
                catch
                {
                    // 未接続時端などに、利用不可
                    BuffCount = 0;
                }
                return BuffCount;
            }
        }
        #endregion

        #region 通信処理
        /// <summary>
        /// Modbus通信を行います
        /// </summary>
        private void Communication()
        {
            // When a step fails, ErrorCode is raised through ErrorReceived and the exchange ends,
            // so at most one of the two events fires. DataReceived passes the function code,
            // register number and quantity from the request, not values parsed from the reply.
            ErrCodeList ErrorCode = ErrCodeList.None;
            byte[] SendMessage;

            // 送信データフレーム作成
            ErrorCode = SendMessageMake(out SendMessage);
            if (ErrorCode != ErrCodeList.None)
            {
                //エラーメッセージを送信
                ErrorReceived(ErrorCode);
                return;
            }

            // 送信
            ErrorCode = Send(SendMessage);
            if (ErrorCode != ErrCodeList.None)
            {
                //エラーメッセージを送信
                ErrorReceived(ErrorCode);
                return;
            }
            // 送信データを保管（送信データプロパティ用）
            m_SendMessage = SendMessage;

            // 受信
            byte[] ReceiveMessage;
            ErrorCode = Receive(out ReceiveMessage);
            if (ErrorCode != ErrCodeList.None)
            {
                //エラーメッセージを送信
                ErrorReceived(ErrorCode);
                return;
            }
            // 受信データを保管（受信データプロパティ用）
            m_ReceiveMessage = ReceiveMessage;


            // 受信データ解析
            byte[] RegisterValue;
            // For function 16 the value passed on is the one-byte placeholder, because that reply
            // carries no register data.
            ErrorCode = DataAnalysis(ReceiveMessage, out RegisterValue);
            if (ErrorCode != ErrCodeList.None)
            {
                //エラーメッセージを送信
                ErrorReceived(ErrorCode);
                return;
            }

            // 受信データを送信
            DataReceived(m_FunctionCode, m_RegisterNo, m_RegisterQuantity, RegisterValue);

        }
        /// <summary>
        /// 送信データを作成します
        /// </summary>
        /// <param name="SendMessage"></param>
        /// <returns></returns>
        private ErrCodeList SendMessageMake(out byte[] SendMessage)
        {
            // A placeholder is assigned so the out parameter is set on the error path too;
            // Communication uses the array only when None is returned.
            SendMessage = new byte[1];
            ErrCodeList ErrorCode = ErrCodeList.None;
            byte[] DataFrame;


            // データ部を作成
            ErrorCode = DataFrameMake(out DataFrame);
            if (ErrorCode != ErrCodeList.None)
            {
                //エラーメッセージを送信
                return ErrorCode;
            }

            // 送信データ作成
            int FrameNo;
            // A function 3 request has a 4-byte data part, so its frame is 8 bytes long.
            FrameNo = 2 + DataFrame.Length + 2;  // アドレス + ファンクションコード + データフレーム+エラーチェック 
            byte[] Cnv;
            byte[] Send = new byte[FrameNo];
            int SendPoint = 0;

            // デバイスアドレス
            Send[SendPoint] = (byte)m_DeviceAddress;
            SendPoint++;

            // ファンクションコード
            Send[SendPoint] = (byte)m_FunctionCode;
            SendPoint++;

            // 送信データフレーム内容
            foreach (byte ReqData in DataFrame)
            {
                Send[SendPoint] = ReqData;
                SendPoint++;
            }

            // エラーチェック取得
            Cnv = DataConvert.ByteSwap(CRC_Make(Send, FrameNo - 2));

            // エラーチェック追加
            Send[SendPoint] = Cnv[0];
            SendPoint++;
            Send[SendPoint] = Cnv[1];

            // CRC_Make gives the CRC high byte first and ByteSwap reverses it, so the frame ends
            // with the low byte then the high byte. The CRC covers every byte before it.
            SendMessage = Send;

            return ErrorCode;
        }
        /// <summary>
        /// ファンクションコード機能に対応したデータフレームを作成します
        /// </summary>
        /// <param name="DataFrame"></param>
        /// <returns></returns>
        private ErrCodeList DataFrameMake(out byte[] DataFrame)
        {
            // Placeholders keep the out parameter assigned when the function code is unsupported.
            DataFrame = new byte[1];
            ErrCodeList ErrorCode = ErrCodeList.None;

            byte[] DataFrameObject = new byte[1];

            #region #03 Read Holding Registers
            // The start address is sent as RegisterNo-1, so RegisterNo counts from 1: RegisterNo 1
            // with quantity 10 gives 00 00 00 0A. RegisterNo 0 becomes (uint)-1, and WordToByte
            // keeps its low 16 bits, so it is sent as FF FF.
            if (m_FunctionCode == 3)
            {
                int DataFrameNum = 4;

                // データメッセージフレーム内容
                // byte1、2 レジスタ開始番号-1
                // byte3、4 レジスタ個数

                // データメッセージフレーム生成
                DataFrameObject = new byte[DataFrameNum];
                int Count = 0;  // データメッセージ格納位置

                byte[] Cnv;

                // レジスタ開始番号
                Cnv = DataConvert.WordToByte((uint)(m_RegisterNo - 1));

                // レジスタ開始番号 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;

                // レジスタ開始番号 Lo
                DataFrameObject[Count] = Cnv[1];
                Count++;

                // レジスタ個数
                Cnv = DataConvert.WordToByte((uint)m_RegisterQuantity);

                // レジスタ個数 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;

                // レジスタ個数 Lo
                DataFrameObject[Count] = Cnv[1];
            }
            #endregion
            #region #04 Read Input Registers
            else if (m_FunctionCode == 4)
            {
                // This uses the same four-byte layout as function 3.
                int DataFrameNum = 4;

                // データメッセージフレーム内容
                // byte1、2 レジスタ開始番号-1
                // byte3、4 レジスタ個数

                // データメッセージフレーム生成
                DataFrameObject = new byte[DataFrameNum];
                int Count = 0;  // データメッセージ格納位置

                byte[] Cnv;

                // レジスタ開始番号
                Cnv = DataConvert.WordToByte((uint)(m_RegisterNo - 1));

                // レジスタ開始番号 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;

                // レジスタ開始番号 Lo
                DataFrameObject[Count] = Cnv[1];
                Count++;

                // レジスタ個数
                Cnv = DataConvert.WordToByte((uint)m_RegisterQuantity);

                // レジスタ個数 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;

                // レジスタ個数 Lo
                DataFrameObject[Count] = Cnv[1];
            }
            #endregion
            #region #16 Preset Multiple Registers
            else if (m_FunctionCode == 16)
            {
                // Five header bytes (start address, quantity and byte count) precede the data.
                // Writing two registers with WriteByteCount 4 gives a 9-byte data part and a
                // 13-byte frame.
                int DataFrameNum = 5 + m_WriteByteCount;

                // データメッセージフレーム内容
                // byte1、2 レジスタ開始番号-1
                // byte3、4 レジスタ個数
                // byte5	 書き込みのデータ数
                // byte 6から 書き込みデータ

                // データメッセージフレーム生成
                DataFrameObject = new byte[DataFrameNum];
                int Count = 0;  // データメッセージ格納位置

                byte[] Cnv;

                // レジスタ開始番号
                Cnv = DataConvert.WordToByte((uint)(m_RegisterNo - 1));
                // レジスタ開始番号 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;
                // レジスタ開始番号 Lo
                DataFrameObject[Count] = Cnv[1];
                Count++;

                // レジスタ個数
                Cnv = DataConvert.WordToByte((uint)m_RegisterQuantity);
                // レジスタ個数 Hi
                DataFrameObject[Count] = Cnv[0];
                Count++;
                // レジスタ個数 Lo
                DataFrameObject[Count] = Cnv[1];
                Count++;

                // データ部バイト数
                DataFrameObject[Count] = (byte)m_WriteByteCount;
                Count++;

                // データ部
                for (int i = 0; i < m_WriteByteCount; i++)
                {
                    // m_WriteRegisterValues must hold at least m_WriteByteCount bytes. The
                    // quantity and byte count are sent as given, with no check that the byte count
                    // is twice the quantity.
                    DataFrameObject[Count] = m_WriteRegisterValues[i];
                    Count++;
                }
            }
            #endregion
            else
            {
                // 送信データの作成が出来ませんでした。
                ErrorCode = ErrCodeList.BadSendMessageMake;
            }

            // For an unsupported function code, the placeholder is returned along with
            // BadSendMessageMake.
            DataFrame = DataFrameObject;
            return ErrorCode;
        }

        /// <summary>
        /// 送信処理を行います
        /// </summary>
        /// <param name="SendMessage"></param>
        /// <returns></returns>
        private ErrCodeList Send(byte[] SendMessage)
        {
            ErrCodeList ErrorCode = ErrCodeList.None;

            #region 送信
            // The first sleep keeps a quiet gap after earlier traffic. DiscardInBuffer then drops
            // stale bytes so they cannot be read as part of this reply.
            try
            {
                // サイレントインターバルに基づく受信待機時間（送信前の時間待ち？090ch資料より）
                Thread.Sleep(m_SilentIntervalTime);

                // 受信バッファクリア
                m_SerialPort.DiscardInBuffer();

                // 送信
                m_SerialPort.Write(SendMessage, 0, SendMessage.Length);

                // 送信後サイレントインターバルに基づく受信待機時間
                //※※　メモ　※※　送信後、すぐに受信まで処理が動いてしまうための対処
                Thread.Sleep(m_SilentIntervalTime);
            }
            #region catch
            catch (IOException)
            {
                // IOException maps to BadPortOpen, and a closed port (InvalidOperationException)
                // maps to BadPortInvalid. Other exceptions propagate out of the worker.
                ErrorCode = ErrCodeList.BadPortOpen;
            }
            catch (InvalidOperationException)
            {
                ErrorCode = ErrCodeList.BadPortInvalid;
            }
            catch (UnauthorizedAccessException)
            {
                ErrorCode = ErrCodeList.BadPortInvalid;
            }

            #endregion
            #endregion

            return ErrorCode;

        }
        /// <summary>
        /// 受信処理を行います
        /// </summary>
        /// <param name="ReceiveData"></param>
        /// <returns></returns>
        private ErrCodeList Receive(out byte[] ReceiveData)
        {
            ErrCodeList ErrorCode = ErrCodeList.None;
            ReceiveData = new byte[1];

            // 受信バッファ
            byte[] ReceiveBuff = new byte[1];
            // 受信バッファから取得したデータ確認用
            byte[] ReadBuff = new byte[1];

            // This counts the bytes collected so far and is also the index where the next byte
            // goes.
            int BuffPoint = 0;    // 受信バッファ用ポインタ

            // タイムアウト判断に必要な経過時間計算用
            int ClfTickCountCurrent = System.Environment.TickCount;
            int ClfTickCountStart = System.Environment.TickCount;
            int ClfPreTickCount = System.Environment.TickCount;
            // This becomes true once any byte arrives. Until then silence cannot end the loop, and
            // only the timeout can.
            bool ControlStart = false;

            // 受信待機
            Thread.Sleep(m_SilentIntervalTime);

            #region 受信完了まで繰り返し（タイムアウトもここで網羅）
            // Each pass checks the timeout, then appends whatever is buffered. It ends once no
            // byte has arrived for longer than SilentIntervalTime+ReceiveWaitIntervalTime ms since
            // the last chunk.
            while (true)
            {
                // タイムアウト検出
                if (ClfTickCountCurrent - ClfTickCountStart >= CommunicationTimeout ||
                    ClfTickCountCurrent - ClfTickCountStart < 0)
                {
                    // A negative elapsed time also counts as a timeout. The check uses the time
                    // taken at the end of the previous pass, so the first pass cannot time out.
                    ErrorCode = ErrCodeList.BadReceiveTimeout;

                    // 受信エラー
                    return ErrorCode;
                }

                // データ受信
                int BuffCount;
                try
                {
                    // Failing to read the count means the port is gone, so the exchange ends with
                    // BadPortInvalid.
                    BuffCount = m_SerialPort.BytesToRead;
                }
                catch
                {
                    // ポートが閉じられた、または機器が外された
                    ErrorCode = ErrCodeList.BadPortInvalid;

                    // 受信エラー
                    return ErrorCode;
                }

                // バッファー内にデータがある場合
                if (BuffCount > 0)
                {
                    // 受信したバッファを取得
                    try
                    {
                        ReadBuff = new byte[BuffCount];
                        m_SerialPort.Read(ReadBuff, 0, BuffCount);
                        ControlStart = true;
                    }
                    catch
                    {
                        ErrorCode = ErrCodeList.BadPortInvalid;

                        // 受信エラー
                        return ErrorCode;
                    }

                    // 受信バッファ領域を増やしながら、1byteづつ受信バッファへ登録
                    ReceiveBuff.CopyTo(ReceiveBuff = new byte[BuffPoint + BuffCount], 0);
                    // ReceiveBuff has just been regrown to BuffPoint+BuffCount by copying into a
                    // new array. On the first chunk, the copied one-byte placeholder is
                    // overwritten by the first received byte.
                    foreach (byte Buff in ReadBuff)
                    {
                        ReceiveBuff[BuffPoint] = Buff;
                        BuffPoint++;

                    }


                    // 経過時間を保存
                    ClfPreTickCount = System.Environment.TickCount;

                }

                // バッファー内にデータがない場合
                // 経過時間を取得
                ClfTickCountCurrent = System.Environment.TickCount;

                // 受信権渡し
                Thread.Sleep(1);

                // 受信完了検出
                // サイレントインターバルと、周辺時間から判断
                if (ReceiveBufferCount == 0)
                {
                    // With 3 ms at 9600 baud and the default 10 ms, the reply ends once more than
                    // 13 ms pass with an empty buffer.
                    if (ClfTickCountCurrent - ClfPreTickCount >
                        SilentIntervalTime + m_ReceiveWaitIntervalTime)
                    {

                        if (ControlStart == true)
                        {
                            break;
                        }
                    }
                }

            }
            #endregion


            // ReceiveBuff holds exactly BuffPoint bytes, since each chunk grew it by that chunk's
            // size.
            ReceiveData = ReceiveBuff;

            return ErrorCode;
        }
        /// <summary>
        /// 受信データを解析し、機能コードに対応したデータを取得します
        /// </summary>
        /// <param name="ReceiveData">受信バイナリデータ</param>
        /// <param name="RegisterValue">取り出した機能コードに対応したデータ</param>
        /// <returns>処理結果</returns>
        private ErrCodeList DataAnalysis(byte[] ReceiveData, out byte[] RegisterValue)
        {
            // Checks run in order: length, CRC, exception bit, function code, address, then
            // function-specific fields, and the first failure returns. Five bytes is the shortest
            // frame that has an address, a function code, one data byte and a CRC, which is also
            // the size of an exception reply.
            ErrCodeList ErrorCode = ErrCodeList.None;
            RegisterValue = new byte[1];
            byte[] RegisterValueObject = new byte[1];

            #region エラー検出
            //　エラー検出

            // 受信データの長さ確認
            if (ReceiveData.Length < 5)      // 3の場合4までしか参照できない
            {
                //受信データのフォーマットが不正です
                ErrorCode = ErrCodeList.BadReceiveData;

                return ErrorCode;

            }

            // crcチェック
            byte[] ReceiveCRC = new byte[] { ReceiveData[ReceiveData.Length - 1],
                ReceiveData[ReceiveData.Length - 2]};

            // The received CRC is read back last byte first, giving high then low. That matches
            // CRC_Make's output, which is computed over everything except the last two bytes.
            byte[] CreateCRC = CRC_Make(ReceiveData, ReceiveData.Length - 2);


            if (ReceiveCRC[0] != CreateCRC[0] || ReceiveCRC[1] != CreateCRC[1])
            {
                //受信データのエラーチェック（CRC）が不正です
                ErrorCode = ErrCodeList.BadReceiveData;

                return ErrorCode;
            }

            // ファンクションコード
            byte Temp_FunctionCode = ReceiveData[1];
            // エラー検出
            if ((Temp_FunctionCode & 0x80) == 0x80)
            {
                // エラーコード取得
                byte ModbusError = ReceiveData[2];

                //Modbusエラーを検出しました
                ErrorCode = (ErrCodeList)ModbusError;

                // An exception reply such as 01 83 02 yields 2, IllegalDataAddress. Because this
                // runs before the address check, an exception reply from another address is still
                // reported this way.
                return ErrorCode;
            }
            // 要求データと一致しない
            else if (Temp_FunctionCode != (byte)m_FunctionCode)
            {
                //受信データのフォーマットが不正です
                ErrorCode = ErrCodeList.BadReceiveData;

                return ErrorCode;
            }
            // デバイスアドレス
            byte Temp_Address = ReceiveData[0];
            // 要求データと一致しない
            if (Temp_Address != (byte)m_DeviceAddress)
            {
                //受信データのフォーマットが不正です
                ErrorCode = ErrCodeList.BadReceiveData;

                return ErrorCode;
            }
            #endregion
            #region #03
            // #03 Read Holding Registers
            // 保持レジスタの内容を読み取る
            if (Temp_FunctionCode == 3)
            {
                // The byte count must be exactly twice the requested quantity, so 10 registers
                // need 20 bytes. Register bytes are copied from index 3 in received order. A frame
                // too short for the count throws inside the try and becomes BadReceiveData.
                int DataByteNum = ReceiveData[2];
                // データ数は、要求データと一致しない
                if (DataByteNum.Equals(m_RegisterQuantity * 2) == false)
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }

                // 保持するデータの格納場所
                RegisterValueObject = new byte[DataByteNum];

                #region レジスタ値
                try
                {
                    //レジスタ値
                    for (int i = 0; i < DataByteNum; i++)
                    {
                        RegisterValueObject[i] = ReceiveData[i + 3];
                    }
                }
                catch
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }
                #endregion

            }
            #endregion
            #region #04
            // #04 Read Input Registers
            // 入力レジスタの内容を読み取る
            else if (Temp_FunctionCode == 4)
            {
                // This applies the same count check and copy as function 3.
                int DataByteNum = ReceiveData[2];

                // データ数は、要求データと一致しない
                if (DataByteNum.Equals(m_RegisterQuantity * 2) == false)
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }

                // 保持するデータの格納場所
                RegisterValueObject = new byte[DataByteNum];

                #region レジスタ値
                try
                {
                    //レジスタ値
                    for (int i = 0; i < DataByteNum; i++)
                    {
                        RegisterValueObject[i] = ReceiveData[i + 3];
                    }
                }
                catch
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }
                #endregion
            }
            #endregion
            #region #16
            // #16 プリセット複数レジスタ
            else if (Temp_FunctionCode == 16)
            {
                // レジスタ開始番号
                int ClfRegisterNo = DataConvert.ByteToInt16(ReceiveData[2], ReceiveData[3]);

                #region レジスタ値
                // レジスタ開始番号
                if ((ClfRegisterNo + 1) != m_RegisterNo)
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }
                #endregion

                // The reply echoes the zero-based start address and the quantity. The address plus
                // one must equal RegisterNo, and the quantity must equal RegisterQuantity. No data
                // is copied, so the placeholder is returned.
                int ClfRegisterQuantity = DataConvert.ByteToInt16(ReceiveData[4], ReceiveData[5]);

                #region レジスタ個数
                // 番地数
                if (ClfRegisterQuantity != m_RegisterQuantity)
                {
                    //受信データのフォーマットが不正です
                    ErrorCode = ErrCodeList.BadReceiveData;

                    return ErrorCode;
                }
                #endregion
            }
            #endregion

            // No other function code can reach here with None. DataFrameMake builds only 3, 4 and
            // 16, and the function-code check rejects any reply that differs from the request.
            RegisterValue = RegisterValueObject;

            return ErrorCode;
        }
        /// <summary>
        /// CRCエラーチェックを行います
        /// </summary>
        /// <param name="ByteData"></param>
        /// <param name="DataNumber"></param>
        /// <returns></returns>
        private byte[] CRC_Make(byte[] ByteData, int DataNumber)
        {

            // Computes the Modbus RTU CRC-16 over the first DataNumber bytes. It starts at 0xFFFF,
            // XORs in each byte, and for each of the byte's 8 bits shifts right and XORs 0xA001
            // when the bit shifted out was 1. Passing the whole frame with a count lets callers
            // leave out the CRC slots.
            UInt32 ClfCRC = 0xFFFF;
            for (int CntUp = 0; CntUp <= DataNumber - 1; CntUp++)
            {
                ClfCRC ^= ByteData[CntUp];
                for (int bitLoop = 1; bitLoop <= 8; bitLoop++)
                {
                    if ((ClfCRC & 1) == 1)
                    {
                        ClfCRC >>= 1;
                        ClfCRC ^= 0xA001;
                    }
                    else
                    {
                        ClfCRC >>= 1;
                    }
                }
            }

            // The value never exceeds 16 bits, and WordToByte returns it high byte first. Callers
            // reverse it wherever the frame needs the low byte first.
            return DataConvert.WordToByte(ClfCRC);
        }
        #endregion
    }
}

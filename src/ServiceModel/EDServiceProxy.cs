using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Управляемая обертка библиотеки EDServiceProxy.dll (клиент сервиса ЭД).
    /// Каждая функция библиотеки возвращает 0 при успехе, иначе код ошибки; текст последней ошибки
    /// потока отдает GetLastErrorText. Строки передаются в UTF-8 с завершающим нулем, бинарные
    /// результаты - указателем и длиной; буфер освобождается FreeBuffer. Сигнатуры на C:
    ///   int  Initialize(const char* login, const char* serverUrl, const char* localTime, void** handle);
    ///   int  Release(void* handle);
    ///   int  SetConnectionOptions(int autoReconnect, int useSystemProxy, int useSSL);
    ///   int  CheckNewMessages(void* handle, unsigned char** data, int* length);
    ///   int  GetMessageBody(void* handle, const char* sessionId, int historyId, unsigned char** data, int* length);
    ///   int  SendTicket(void* handle, const char* sessionId, int historyId, int order, const char* messageType, int code, const char* text);
    ///   int  SendEnvelopedMsg(void* handle, const char* header, const unsigned char* body, int bodyLength,
    ///                         int* historyId, unsigned char** sessionId, int* sessionIdLength);
    ///   int  SendChatMsg(void* handle, const char* text);
    ///   int  GetSessionHistory(void* handle, const char* sessionId, unsigned char** data, int* length);
    ///   int  GetClientInfo(const char* login, const char* serverUrl, unsigned char** data, int* length);
    ///   int  GetComputerCode(unsigned char** data, int* length);
    ///   int  GetLastErrorText(unsigned char** data, int* length);
    ///   void FreeBuffer(void* data);
    /// </summary>
    internal sealed class EDServiceProxy
    {
        private const string kLibrary = "EDServiceProxy.dll";

        private static readonly EDServiceProxy _inst = new EDServiceProxy();

        public static EDServiceProxy Inst
        {
            get { return _inst; }
        }

        /// <summary>
        /// Загружена ли библиотека
        /// </summary>
        public bool IsInitialized { get; private set; }

        private EDServiceProxy() { }

        #region Native

        [DllImport(kLibrary, EntryPoint = "Initialize")]
        private static extern int NativeInitialize(byte[] login, byte[] serverUrl, byte[] localTime, out IntPtr handle);

        [DllImport(kLibrary, EntryPoint = "Release")]
        private static extern int NativeRelease(IntPtr handle);

        [DllImport(kLibrary, EntryPoint = "SetConnectionOptions")]
        private static extern int NativeSetConnectionOptions(int autoReconnect, int useSystemProxy, int useSSL);

        [DllImport(kLibrary, EntryPoint = "CheckNewMessages")]
        private static extern int NativeCheckNewMessages(IntPtr handle, out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "GetMessageBody")]
        private static extern int NativeGetMessageBody(IntPtr handle, byte[] sessionId, int historyId, out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "SendTicket")]
        private static extern int NativeSendTicket(IntPtr handle, byte[] sessionId, int historyId, int order, byte[] messageType, int code, byte[] text);

        [DllImport(kLibrary, EntryPoint = "SendEnvelopedMsg")]
        private static extern int NativeSendEnvelopedMsg(IntPtr handle, byte[] header, byte[] body, int bodyLength,
            out int historyId, out IntPtr sessionId, out int sessionIdLength);

        [DllImport(kLibrary, EntryPoint = "SendChatMsg")]
        private static extern int NativeSendChatMsg(IntPtr handle, byte[] text);

        [DllImport(kLibrary, EntryPoint = "GetSessionHistory")]
        private static extern int NativeGetSessionHistory(IntPtr handle, byte[] sessionId, out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "GetClientInfo")]
        private static extern int NativeGetClientInfo(byte[] login, byte[] serverUrl, out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "GetComputerCode")]
        private static extern int NativeGetComputerCode(out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "GetLastErrorText")]
        private static extern int NativeGetLastErrorText(out IntPtr data, out int length);

        [DllImport(kLibrary, EntryPoint = "FreeBuffer")]
        private static extern void NativeFreeBuffer(IntPtr data);

        #endregion

        #region Context

        /// <summary>
        /// Подготовить вызовы библиотеки, лежащей по указанному пути
        /// </summary>
        public void initContext(string libraryPath)
        {
            if (!File.Exists(libraryPath))
                throw new EDServiceException(-1, String.Format("Не найдена библиотека {0}", libraryPath), null);
            IsInitialized = true;
        }

        public void releaseContext()
        {
            IsInitialized = false;
        }

        public void SetConnectionOptions(bool autoReconnect, bool useSystemProxy, bool useSSL)
        {
            Check(NativeSetConnectionOptions(autoReconnect ? 1 : 0, useSystemProxy ? 1 : 0, useSSL ? 1 : 0));
        }

        public string GetComputerCode()
        {
            IntPtr data;
            int length;
            Check(NativeGetComputerCode(out data, out length));
            return Encoding.UTF8.GetString(TakeBuffer(data, length));
        }

        #endregion

        #region Service calls

        public Task<IntPtr> Initialize(string login, string serverUrl, string localTime)
        {
            return Task.Run(() => {
                IntPtr handle;
                Check(NativeInitialize(Text(login), Text(serverUrl), Text(localTime), out handle));
                return handle;
            });
        }

        public Task Release(IntPtr handle)
        {
            return Task.Run(() => Check(NativeRelease(handle)));
        }

        public Task<byte[]> CheckNewMessages(IntPtr handle)
        {
            return Task.Run(() => {
                IntPtr data;
                int length;
                Check(NativeCheckNewMessages(handle, out data, out length));
                return TakeBuffer(data, length);
            });
        }

        public Task<byte[]> GetMessageBody(IntPtr handle, string sessionId, int historyId)
        {
            return Task.Run(() => {
                IntPtr data;
                int length;
                Check(NativeGetMessageBody(handle, Text(sessionId), historyId, out data, out length));
                return TakeBuffer(data, length);
            });
        }

        public Task SendTicket(IntPtr handle, string sessionId, int historyId, int order, string messageType, int code, string text)
        {
            return Task.Run(() => Check(NativeSendTicket(handle, Text(sessionId), historyId, order, Text(messageType), code, Text(text))));
        }

        public Task<SendMsgResult> SendEnvelopedMsg(IntPtr handle, string header, byte[] body)
        {
            return Task.Run(() => {
                int historyId;
                IntPtr sessionId;
                int sessionIdLength;
                body = body ?? new byte[0];
                Check(NativeSendEnvelopedMsg(handle, Text(header), body, body.Length, out historyId, out sessionId, out sessionIdLength));
                return new SendMsgResult(historyId, Encoding.UTF8.GetString(TakeBuffer(sessionId, sessionIdLength)));
            });
        }

        public Task SendChatMsg(IntPtr handle, string text)
        {
            return Task.Run(() => Check(NativeSendChatMsg(handle, Text(text))));
        }

        public Task<string> GetSessionHistory(IntPtr handle, string sessionId)
        {
            return Task.Run(() => {
                IntPtr data;
                int length;
                Check(NativeGetSessionHistory(handle, Text(sessionId), out data, out length));
                return Encoding.UTF8.GetString(TakeBuffer(data, length));
            });
        }

        public Task<byte[]> GetClientInfo(string login, string serverUrl)
        {
            return Task.Run(() => {
                IntPtr data;
                int length;
                Check(NativeGetClientInfo(Text(login), Text(serverUrl), out data, out length));
                return TakeBuffer(data, length);
            });
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Строка в UTF-8 с завершающим нулем
        /// </summary>
        private static byte[] Text(string value)
        {
            return Encoding.UTF8.GetBytes((value ?? "") + "\0");
        }

        /// <summary>
        /// Скопировать буфер библиотеки и освободить его
        /// </summary>
        private static byte[] TakeBuffer(IntPtr data, int length)
        {
            var result = new byte[length];
            if (data != IntPtr.Zero)
            {
                Marshal.Copy(data, result, 0, length);
                NativeFreeBuffer(data);
            }
            return result;
        }

        /// <summary>
        /// Ненулевой результат библиотеки - исключение с ее кодом и текстом
        /// </summary>
        private static void Check(int code)
        {
            if (code == 0) return;
            IntPtr data;
            int length;
            string text = NativeGetLastErrorText(out data, out length) == 0
                ? Encoding.UTF8.GetString(TakeBuffer(data, length)) : "";
            throw new EDServiceException(code, text, null);
        }

        #endregion
    }
}

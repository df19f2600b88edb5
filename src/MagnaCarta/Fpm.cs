/*
 * Declares native entry points in fpm.dll and the fixed-layout classes they take, and wraps the
 * card write in one call. The public write method runs WriteCard on a dedicated STA thread, then
 * runs UpdateInfo only if WriteCard returned no message, and waits for the thread to finish. It
 * turns a thrown exception, an error string or a non-zero error code into false plus a warning
 * text. MM_DATA and MM_DATA_EXT keep text in fixed-size char arrays that marshal inline, filled
 * through CreateCharBuffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace CardEncoding.MagnaCarta
{
    public static class Fpm
    {
        /// <summary>
        /// The caller supplies buffer and its capacity in bufferSize; both are in/out, so the
        /// native side can write into the buffer and pass back a size through the same ushort.
        /// </summary>
        [DllImport("fpm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateSection([In] MM_DATA data, [In, Out] byte[] buffer, [In, Out] ref ushort bufferSize);

        /// <summary>
        /// Unlike CreateSection, buffer is marshaled out only, so its contents are not sent in, and
        /// a text result is returned instead of an int.
        /// </summary>
        [DllImport("fpm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string CreateSection2([In] MM_DATA data, [Out] byte[] buffer, [In, Out] ref ushort bufferSize);

        /// <summary>
        /// The write method reads a null result as success and any other string as an error
        /// message; the reader name it passes carries a PCSC/ prefix.
        /// </summary>
        [DllImport("fpm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string WriteCard([In] MM_DATA data, [In] string cardReaderName);

        /// <summary>
        /// Reports failure two ways, through the returned text and through resultCode; the write
        /// method treats either a non-null text or a code other than NoError as failure.
        /// </summary>
        [DllImport("fpm.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string UpdateInfo([In] MM_DATA_EXT extendedData, out ErrorCode resultCode);

        /// <summary>
        /// Returns true only when neither native call threw, WriteCard returned null, and
        /// UpdateInfo returned null with NoError; otherwise warningCallback, if given, receives one
        /// message and false is returned.
        /// </summary>
        public static bool WriteMagnaCartaDataToCardAndDatabase(string cardReaderName, MM_DATA data, MM_DATA_EXT extendedData, Action<string>? warningCallback)
        {
            // These locals are captured by the thread's lambda and written there; they are read
            // only after Join, once the thread has finished.
            string? writeCardErrorMessage = null;
            var updateInfoErrorCode = ErrorCode.NoError;
            string? updateInfoErrorMessage = null;
            Exception? exception = null;

            var fpmThread = new Thread(() =>
            {
                try
                {
                    writeCardErrorMessage = WriteCard(data, $"PCSC/{cardReaderName}");
                    // The database is updated only for a card that was written, so the two never
                    // disagree.
                    if (writeCardErrorMessage == null)
                        updateInfoErrorMessage = UpdateInfo(extendedData, out updateInfoErrorCode);
                }
                catch (Exception e)
                {
                    // Catching here keeps the exception on this side of the thread boundary; left
                    // unhandled on the worker thread it would end the process instead of reaching
                    // the caller.
                    exception = e;
                }
            });
            // The apartment state must be set before Start; setting it afterwards throws.
            fpmThread.SetApartmentState(ApartmentState.STA);
            fpmThread.Start();
            // Join has no timeout, so the caller blocks for as long as both native calls take.
            fpmThread.Join();

            // The order of checks picks one message: an exception wins, then a WriteCard message,
            // then UpdateInfo's result; if WriteCard threw, the other values are still at their
            // start values.
            if (exception != null)
                return Failed(warningCallback, "Failed to call FPM method: {0}: '{1}'", exception.GetType().Name, exception.Message);
            if (writeCardErrorMessage != null)
                return Failed(warningCallback, "FPM failed to write to card: '{0}'", writeCardErrorMessage);
            // Example: a null message with code CanNotFindCard gives "FPM failed to update card
            // info: '' (CanNotFindCard)", since the enum formats as its name.
            if ((updateInfoErrorMessage != null) || (updateInfoErrorCode != ErrorCode.NoError))
                return Failed(warningCallback, "FPM failed to update card info: '{0}' ({1})", updateInfoErrorMessage ?? "", updateInfoErrorCode);

            return true;
        }

        /// <summary>
        /// Sends the formatted text to the callback when one is given and always returns false, so
        /// each failure path can return its result directly.
        /// </summary>
        private static bool Failed(Action<string>? warningCallback, string format, params object[] args)
        {
            warningCallback?.Invoke(string.Format(format, args));
            return false;
        }

        /// <summary>
        /// Sequential layout makes field declaration order the native layout, so reordering, adding
        /// or resizing fields changes what the native functions read. As a class it is handed to
        /// them by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MM_DATA
        {
            public MM_DATA()
            {
            }

            /// <summary>
            /// Copies only the fields both classes share; each string goes through its property
            /// setter, so it is rebuffered at this class's sizes, which match the extended ones.
            /// </summary>
            public MM_DATA(MM_DATA_EXT extendedData)
            {
                Usergroup = extendedData.Usergroup;
                CostAccount = extendedData.CostAccount;
                CardNumber = extendedData.CardNumber;
                ValidStart = extendedData.ValidStart;
                ValidEnd = extendedData.ValidEnd;
                PinCode = extendedData.PinCode;
                Balance = extendedData.Balance;
                PersonIdCode = extendedData.PersonIdCode;
                Name = extendedData.Name;
                Surname = extendedData.Surname;
                Address = extendedData.Address;
                Phone = extendedData.Phone;
            }

            /// <summary>
            /// Only fields are marshaled, not properties, so these arrays carry the text; each
            /// SizeConst matches the length its property passes to CreateCharBuffer, so an assigned
            /// array always has the declared size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _usergroup = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _costAccount = new char[80];
            public uint CardNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _validStart = new char[15];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _validEnd = new char[15];
            public ushort PinCode;
            public uint Balance;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] private char[] _personIdCode = new char[10];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _name = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _surname = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _address = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _phone = new char[15];

            /// <summary>
            /// Getters return the whole array, padding included: setting Usergroup to "Staff" reads
            /// back as an 80-character string, "Staff" followed by 75 '\0' characters.
            /// </summary>
            public string Usergroup { get => new string(_usergroup); set => _usergroup = CreateCharBuffer(value, 80); }
            public string CostAccount { get => new string(_costAccount); set => _costAccount = CreateCharBuffer(value, 80); }
            public string ValidStart { get => new string(_validStart); set => _validStart = CreateCharBuffer(value, 15); }
            public string ValidEnd { get => new string(_validEnd); set => _validEnd = CreateCharBuffer(value, 15); }
            public string PersonIdCode { get => new string(_personIdCode); set => _personIdCode = CreateCharBuffer(value, 10); }
            public string Name { get => new string(_name); set => _name = CreateCharBuffer(value, 80); }
            public string Surname { get => new string(_surname); set => _surname = CreateCharBuffer(value, 80); }
            public string Address { get => new string(_address); set => _address = CreateCharBuffer(value, 80); }
            public string Phone { get => new string(_phone); set => _phone = CreateCharBuffer(value, 15); }
        }

        /// <summary>
        /// Same fixed-buffer scheme and sizes as MM_DATA for the shared fields, in nearly the same
        /// order (CardNumber comes before Usergroup here), preceded by Version, IdType and IdValue
        /// and followed by more text fields and a trailing EOF value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class MM_DATA_EXT
        {
            public byte Version;
            public byte IdType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] private char[] _idValue = new char[25];
            public uint CardNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _usergroup = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _costAccount = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _validStart = new char[15];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _validEnd = new char[15];
            public ushort PinCode;
            public uint Balance;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] private char[] _personIdCode = new char[10];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _name = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _surname = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 80)] private char[] _address = new char[80];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _phone = new char[15];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] private char[] _externalCardNumber = new char[20];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] private char[] _cardExtra1 = new char[25];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] private char[] _cardholderExtra1 = new char[25];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] private char[] _cardholderExtra2 = new char[25];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 25)] private char[] _cardholderExtra3 = new char[25];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _phone2 = new char[15];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] private char[] _postcode = new char[7];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] private char[] _city = new char[20];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] private char[] _country = new char[20];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] private char[] _gender = new char[1];
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 15)] private char[] _middle = new char[15];
            /// <summary>
            /// Marshaled as the last field with a fixed value; being readonly, it cannot be changed
            /// after construction.
            /// </summary>
            public readonly uint EOF = 0x4F5F6F7F;

            public string IdValue { get => new string(_idValue); set => _idValue = CreateCharBuffer(value, 25); }
            public string Usergroup { get => new string(_usergroup); set => _usergroup = CreateCharBuffer(value, 80); }
            public string CostAccount { get => new string(_costAccount); set => _costAccount = CreateCharBuffer(value, 80); }
            public string ValidStart { get => new string(_validStart); set => _validStart = CreateCharBuffer(value, 15); }
            public string ValidEnd { get => new string(_validEnd); set => _validEnd = CreateCharBuffer(value, 15); }
            public string PersonIdCode { get => new string(_personIdCode); set => _personIdCode = CreateCharBuffer(value, 10); }
            public string Name { get => new string(_name); set => _name = CreateCharBuffer(value, 80); }
            public string Surname { get => new string(_surname); set => _surname = CreateCharBuffer(value, 80); }
            public string Address { get => new string(_address); set => _address = CreateCharBuffer(value, 80); }
            public string Phone { get => new string(_phone); set => _phone = CreateCharBuffer(value, 15); }
            public string ExternalCardNumber { get => new string(_externalCardNumber); set => _externalCardNumber = CreateCharBuffer(value, 20); }
            public string CardExtra1 { get => new string(_cardExtra1); set => _cardExtra1 = CreateCharBuffer(value, 25); }
            public string CardholderExtra1 { get => new string(_cardholderExtra1); set => _cardholderExtra1 = CreateCharBuffer(value, 25); }
            public string CardholderExtra2 { get => new string(_cardholderExtra2); set => _cardholderExtra2 = CreateCharBuffer(value, 25); }
            public string CardholderExtra3 { get => new string(_cardholderExtra3); set => _cardholderExtra3 = CreateCharBuffer(value, 25); }
            public string Phone2 { get => new string(_phone2); set => _phone2 = CreateCharBuffer(value, 15); }
            public string Postcode { get => new string(_postcode); set => _postcode = CreateCharBuffer(value, 7); }
            public string City { get => new string(_city); set => _city = CreateCharBuffer(value, 20); }
            public string Country { get => new string(_country); set => _country = CreateCharBuffer(value, 20); }
            public string Gender { get => new string(_gender); set => _gender = CreateCharBuffer(value, 1); }
            public string Middle { get => new string(_middle); set => _middle = CreateCharBuffer(value, 15); }
        }

        /// <summary>
        /// Copies at most length characters and leaves the rest as '\0': "AB" with length 7 gives
        /// 'A', 'B' and five zeros, while a 16-character phone number set into Phone's 15 keeps the
        /// first 15 with no terminator. A null value throws NullReferenceException at ToCharArray.
        /// </summary>
        private static char[] CreateCharBuffer(string value, int length)
        {
            var result = new char[length];
            Array.Copy(value.ToCharArray(), result, Math.Min(value.Length, length));
            return result;
        }

        /// <summary>
        /// Values come back through UpdateInfo's out parameter; the write method accepts only
        /// NoError.
        /// </summary>
        public enum ErrorCode : ushort
        {
            NoError = 0x0000,
            GeneralFailure = 0x0001,
            FailedToOpenDatabase = 0x0002,
            CanNotFindUsergroupOrCostAccount = 0x0003,
            CanNotFindCardHolder = 0x0004,
            CanNotFindCard = 0x0005,
            ErrorCollectingCardData = 0x0006,
            ErrorConnectingToCardReader = 0x0007,
            WrongNumberOfBytesReturnedByCreateSectors = 0x0008,
            SiteKeysError = 0x0009,
            DataExtVersionError = 0x000a,
            WrongIdType = 0x000b,
            ErrorUpdatingCard = 0x000c,
            ErrorUpdatingCardHolder = 0x000d,
            DataExtEofNotFound = 0x000e
        }
    }
}

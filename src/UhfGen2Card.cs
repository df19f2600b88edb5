/*
 * Encodes UHF Gen2 tags through an IUhfGen2TagReader. It writes the EPC and user memory banks from
 * resolved data elements, then optionally sets the kill and access passwords and the lock state of
 * all five banks. Each public operation first connects to a tag with a zero timeout if no
 * connection is open, and it leaves that connection open until Dispose disconnects it. Overwrite,
 * reset and read only check the instruction type and then report that they are not supported.
 * Messages go through an optional logger delegate, and failures are returned as false rather than
 * thrown.
 */
using CCIParser.Chip;
using CCIParser.Chip.UhfGen2;
using CCIParser.Data;
using ChipEncoding;
using ChipEncoding.CardReaders;
using System;
using System.Collections.Generic;
using System.Linq;


namespace CardEncoding
{
    public class UhfGen2Card : ICard, IDisposable
    {
        private readonly IUhfGen2TagReader _tagReader;
        private readonly Action<EncodingLogLevel, string> _logger;

        public UhfGen2Card(IUhfGen2TagReader tagReader, Action<EncodingLogLevel, string> logger)
        {
            _tagReader = tagReader;
            _logger = logger;
        }

        public void Dispose()
        {
            if (_tagReader.IsConnectedToCard)
            {
                _tagReader.DisconnectFromCard();
            }
        }

        /// <summary>
        /// Any open connection is dropped first, so the check always reflects a fresh connection
        /// attempt. The default timeout is zero. On success the tag is left connected for the next
        /// call.
        /// </summary>
        public bool IsCardPresent(TimeSpan? timeout = null)
        {
            // make sure context is initialized/freshened
            if (_tagReader.IsConnectedToCard)
            { 
                _tagReader.DisconnectFromCard();
            }

            if(!_tagReader.IsConnectedToCard)
            {
                if (_tagReader.ConnectToCard(timeout ?? TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The steps run in a fixed order: EPC, user memory, passwords, then locks. An exception
        /// part way stops the sequence, and writes already made stay on the tag.
        /// </summary>
        public bool EncodeCard(CCI cci, IDictionary<string, string> data)
        {
            // make sure the reader is connected to a card
            if (!_tagReader.IsConnectedToCard)
            {
                if (_tagReader.ConnectToCard(TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return false;
                }
            }

            LogInfo($"Starting UHF Gen2 encoding process");

            var instructions = cci.EncodingInstructions as UhfGen2Instructions;

            if (instructions == null)
            {
                return Failed("Incorrect UHF Gen2 encoding instructions.");
            }

            // Passwords are forced to 4 bytes: {0x12,0x34} becomes {0x12,0x34,0x00,0x00}, a 6-byte
            // value keeps its first 4 bytes, and null stays null.
            var accessPassword = PadOrTrim(instructions.AccessPassword, 4);

            var killPassword = PadOrTrim(instructions.KillPassword, 4);

            try
            {
                // The tag's serial number is offered to the data context as card data, next to the
                // caller's data, so data elements can resolve against it.
                var cardData = new Dictionary<string, string>
                {
                    [CardContextProperties.SerialNumber] = ChipEncoding.Util.ByteArrayToHexString(_tagReader.GetCardSerialNumber(), "")
                };

                var context = new DictionaryDataContext(data, cardData, LogWarning);

                // write EPC memory
                var newEPC = instructions.ElectronicProductCode.Resolve(context).ToByteArray(true);

                // An EPC that resolves to no bytes leaves the EPC bank unwritten.
                if (newEPC.Length > 0)
                {
                    _tagReader.WriteToBank(UhfGen2Bank.EPC, newEPC);
                }

                // write user memory
                if (instructions.Files.TryGetValue(0, out var userMemoryFile))
                {
                    // File 0 of the instructions holds the user memory contents. If there is no
                    // such file, user memory is not touched.
                    var newUserMemory = userMemoryFile.DataElements.Resolve(context).ToByteArray(true);

                    // An odd length only logs a warning. The data is still written as it stands.
                    if (newUserMemory.Length % 2 != 0)
                    {
                        LogWarning($"Memory bank data length must be a multiple of 2.");
                    }

                    if (newUserMemory.Length > 0)
                    {
                        _tagReader.WriteToBank(UhfGen2Bank.User, newUserMemory);
                    }
                }

                // New passwords are set before the locks, because a permanently locked password
                // bank can no longer be written. The locks then use the access password the tag
                // holds.
                if (instructions.ApplyBankSettings)
                {
                    var zero = new byte[4] { 0x00, 0x00, 0x00, 0x00 };

                    // A null or all-zero password is treated as "not set" and is not written, so
                    // the tag keeps whatever password it already holds.
                    if (killPassword != null)
                    {
                        if (!killPassword.All(b => b == 0))
                        {
                            _tagReader.SetKillPassword(killPassword);
                        }
                    }

                    if (accessPassword != null)
                    {
                        if (!accessPassword.All(b => b == 0))
                        {
                            _tagReader.SetAccessPassword(accessPassword);
                        }
                    }

                    // A password that was not written leaves the zero password for the locks.
                    var lockPassword = accessPassword == null || accessPassword.All(b => b == 0) ? zero : accessPassword;
                    // Each bank gets its lock flags from its own access setting. All five calls
                    // authenticate with the same lockPassword: the new access password when one
                    // was written, otherwise four zero bytes.
                    _tagReader.SetBankAccess(UhfGen2Bank.Reserved_Kill, lockPassword, IsLocked(instructions.KillPasswordAccess), IsPermanent(instructions.KillPasswordAccess));
                    _tagReader.SetBankAccess(UhfGen2Bank.Reserved_Access, lockPassword, IsLocked(instructions.AccessPasswordAccess), IsPermanent(instructions.AccessPasswordAccess));
                    _tagReader.SetBankAccess(UhfGen2Bank.EPC, lockPassword, IsLocked(instructions.EpcAccess), IsPermanent(instructions.EpcAccess));
                    _tagReader.SetBankAccess(UhfGen2Bank.TID, lockPassword, IsLocked(instructions.TidAccess), IsPermanent(instructions.TidAccess));
                    _tagReader.SetBankAccess(UhfGen2Bank.User, lockPassword, IsLocked(instructions.UserMemoryAccess), IsPermanent(instructions.UserMemoryAccess));
                }
                else
                {
                    LogInfo($"Bank access settings and passwords will not be applied.");
                }

                return true;
            }
            catch (Exception ex)
            {
                // The stack trace is added to the warning because the exception does not propagate
                // to the caller.
                LogWarning($"Failed to encode UHF Gen2 tag: {ex.GetType().Name}: '{ex.Message}': {ex.StackTrace}");
                return false;
            }
        }

        public bool OverwriteCard(CCI oldCCI, CCI newCCI, IDictionary<string, string> data)
        {
            // make sure context is initialized
            if (!_tagReader.IsConnectedToCard)
            {
                if (_tagReader.ConnectToCard(TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return false;
                }
            }

            LogInfo($"Starting UHF Gen2 overwriting process");

            // Both CCIs must carry UHF Gen2 instructions before the request is refused as
            // unsupported, so a wrong type is reported separately.
            if(!(oldCCI.EncodingInstructions is UhfGen2Instructions) || !(newCCI.EncodingInstructions is UhfGen2Instructions))
            {
                return Failed("Incorrect UHF Gen2 encoding instructions.");
            }

            return Failed("Overwriting UHF Gen2 tags is not supported.");
        }

        public bool ResetCard(CCI cci)
        {
            // make sure context is initialized
            if (!_tagReader.IsConnectedToCard)
            {
                if (_tagReader.ConnectToCard(TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return false;
                }
            }

            LogInfo($"Starting UHF Gen2 reset process");

            var instructions = cci.EncodingInstructions as UhfGen2Instructions;

            if (instructions == null)
            {
                return Failed("Incorrect UHF Gen2 encoding instructions.");
            }

            return Failed("Resetting UHF Gen2 tags is not supported.");
        }

        /// <summary>
        /// Returns null when no tag can be connected. Otherwise it returns whatever the reader
        /// reports as the serial number.
        /// </summary>
        public byte[] GetCardSerialNumber(bool mostSignificantByteFirst)
        {
            if(!_tagReader.IsConnectedToCard)
            {
                if(_tagReader.ConnectToCard(TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return null;
                }
            }

            return _tagReader.GetCardSerialNumber();
        }

        /// <summary>
        /// A failed connection gives null. Wrong instructions and the unsupported read both give an
        /// empty dictionary, so callers can tell a missing tag apart from a read that yields
        /// nothing.
        /// </summary>
        public IDictionary<string, string> ReadFromCard(CCI cci)
        {
            if (!_tagReader.IsConnectedToCard)
            {
                if (_tagReader.ConnectToCard(TimeSpan.Zero) != CardConnectResult.Success)
                {
                    return null;
                }
            }

            LogInfo($"Starting UHF Gen2 reading process");

            var instructions = cci.EncodingInstructions as UhfGen2Instructions;

            if (instructions == null)
            {
                LogWarning("Incorrect UHF Gen2 encoding instructions.");
                return new Dictionary<string, string>();
            }

            LogWarning("Reading UHF Gen2 tags is not supported.");
            return new Dictionary<string, string>();
        }

        protected void LogDebug(string message) => Log(EncodingLogLevel.Debug, message);

        protected void LogInfo(string message) => Log(EncodingLogLevel.Info, message);

        protected void LogWarning(string message) => Log(EncodingLogLevel.Warning, message);

        protected void LogCritical(string message) => Log(EncodingLogLevel.Critical, message);

        /// <summary>
        /// A null logger is allowed; messages are then dropped.
        /// </summary>
        protected void Log(EncodingLogLevel level, string message) => _logger?.Invoke(level, message);

        /// <summary>
        /// Logs the reason as a warning and returns false, so a caller can log and fail in a single
        /// return statement.
        /// </summary>
        protected bool Failed(string message)
        {
            LogWarning(message);
            return false;
        }

        /// <summary>
        /// Takes at most requiredLength bytes and pads a shorter input with paddingByte. The result
        /// is always exactly requiredLength bytes unless the input is null.
        /// </summary>
        private static byte[] PadOrTrim(byte[] bytes, int requiredLength, byte paddingByte = 0)
        {
            if (bytes == null)
            {
                return null;
            }

            var newBytes = bytes.Take(requiredLength);

            if (bytes.Length < requiredLength)
            {
                newBytes = newBytes.Concat(Enumerable.Repeat(paddingByte, requiredLength - bytes.Length));
            }

            return newBytes.ToArray();
        }

        /// <summary>
        /// Only the two not-accessible values lock the bank. Every other value leaves it unlocked.
        /// </summary>
        private static bool IsLocked(ReadAccess readAccess)
            => readAccess == ReadAccess.NotAccessible || readAccess == ReadAccess.PermanentlyNotAccessible;

        /// <summary>
        /// Both permanent values set the permanent flag, so PermanentlyAccessible fixes a bank
        /// unlocked, while NotAccessible locks it without making the lock permanent.
        /// </summary>
        private static bool IsPermanent(ReadAccess readAccess)
            => readAccess == ReadAccess.PermanentlyNotAccessible || readAccess == ReadAccess.PermanentlyAccessible;
    }
}

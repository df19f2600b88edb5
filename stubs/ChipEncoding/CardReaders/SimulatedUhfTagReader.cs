// Stand-in for a UHF Gen2 tag reader and the tag on it, a device, which is not rebuilt: the tag's
// state and the Gen2 rules for its locks and passwords.
using System.Collections.Generic;
using System.Linq;

namespace ChipEncoding.CardReaders
{
    /// <summary>
    /// The TID serial number (the UID), the memory banks, and a lock state per bank. A new tag has
    /// zero kill and access passwords and nothing locked.
    /// </summary>
    public class SimulatedUhfTag : SimulatedCard
    {
        public Dictionary<UhfGen2Bank, byte[]> Banks { get; }
        public Dictionary<UhfGen2Bank, (bool Locked, bool Permanent)> Locks { get; }

        public SimulatedUhfTag(byte[] tidSerialNumber, byte[] epc) : base(tidSerialNumber)
        {
            Banks = new Dictionary<UhfGen2Bank, byte[]>
            {
                [UhfGen2Bank.Reserved_Kill] = new byte[4],
                [UhfGen2Bank.Reserved_Access] = new byte[4],
                [UhfGen2Bank.EPC] = epc,
                [UhfGen2Bank.TID] = tidSerialNumber,
                [UhfGen2Bank.User] = new byte[0]
            };
            Locks = Banks.Keys.ToDictionary(bank => bank, _ => (false, false));
        }

        /// <summary>
        /// A locked bank is written only in the secured state, which the reader reaches without a
        /// password while the access password is zero; a permanently locked bank never.
        /// </summary>
        internal void Write(UhfGen2Bank bank, byte[] data)
        {
            var (locked, permanent) = Locks[bank];
            if (locked && (permanent || Banks[UhfGen2Bank.Reserved_Access].Any(b => b != 0)))
            {
                throw new CardReaderException($"The {bank} bank is locked.");
            }

            Banks[bank] = data.ToArray();
        }
    }

    public class SimulatedUhfTagReader : SimulatedReaderBase, IUhfGen2TagReader
    {
        public SimulatedUhfTagReader(string name, string readerSerialNumber = null, bool isContactless = true) : base(name, readerSerialNumber, isContactless)
        {
        }

        private SimulatedUhfTag Tag => ConnectedCard<SimulatedUhfTag>();

        public void WriteToBank(UhfGen2Bank bank, byte[] data) => Tag.Write(bank, data);

        public void SetKillPassword(byte[] password) => Tag.Write(UhfGen2Bank.Reserved_Kill, password);

        public void SetAccessPassword(byte[] password) => Tag.Write(UhfGen2Bank.Reserved_Access, password);

        /// <summary>
        /// Needs the tag's access password. A permanent lock state, locked or not, cannot change.
        /// </summary>
        public void SetBankAccess(UhfGen2Bank bank, byte[] password, bool locked, bool permanent)
        {
            var tag = Tag;
            if (!tag.Banks[UhfGen2Bank.Reserved_Access].SequenceEqual(password))
            {
                throw new CardReaderException("Wrong access password.");
            }

            if (tag.Locks[bank].Permanent && tag.Locks[bank].Locked != locked)
            {
                throw new CardReaderException($"The lock state of the {bank} bank is permanent.");
            }

            tag.Locks[bank] = (locked, permanent || tag.Locks[bank].Permanent);
        }
    }
}

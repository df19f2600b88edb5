/*
 * Lists PC/SC readers and groups the reader names that report the same serial number into one
 * CardReaderInfo, with one slot per name. Each name whose serial is missing or fails the format
 * check becomes its own entry. A WinSCard context is opened for the listing and released in
 * finally, and a logging wrapper is used when a log delegate is supplied.
 */
using ChipEncoding.CardReaders;
using ChipEncoding.NativeCalls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CardEncoding
{
	public static class CardReaderScanner
	{
		public static List<CardReaderInfo> GetCardReaders(Action<string> logDelegate = null)
		{
			IWinSCard winSCard = logDelegate == null ? Native.WinSCard : new LoggingWinSCard(logDelegate);

			IntPtr context = IntPtr.Zero;

			try
			{
				WinSCard.Result establishContextResult = winSCard.SCardEstablishContext(WinSCard.Scope.System, IntPtr.Zero, IntPtr.Zero, out context);
				if (establishContextResult != WinSCard.Result.Success)
				{
					throw new Exception($"Failed to establish card reader context, SCardEstablishContext returned 0x{(uint)establishContextResult:X8} ({establishContextResult}).");
				}

				IList<string> PCSCNames = PCSCCardReader.GetPCSCCardReaderNames(context, winSCard);

				List<CardReaderInfo> result = new List<CardReaderInfo>();

				// The grouping key comes from opening each reader and asking for its serial
				// number. All readers whose lookup fails get a null key and so land in one group,
				// which the check below then splits.
				foreach (IGrouping<string, string> group in PCSCNames.GroupBy(cardReaderName => GetCardReaderSerialNumber(context, cardReaderName)).ToArray())
				{
					string serialNumber = group.Key;

					if (IsSerialNumberReal(serialNumber))
					{
						string[] groupArray = group.ToArray();

						string[] contactlessCardReaders = groupArray.Where(IsCardReaderContactless).ToArray();
						// When no name in the group is recognised as contactless, every slot is
						// marked contactless; otherwise only the recognised names are.
						bool isEntireGroupContactless = contactlessCardReaders.Length == 0;

						CardReaderInfo cardReaderInfo = new CardReaderInfo(serialNumber, true, serialNumber == null);
						foreach (string name in groupArray)
						{
							cardReaderInfo.Slots.Add(new CardReaderSlotInfo(name, isEntireGroupContactless || contactlessCardReaders.Contains(name)));
						}

						result.Add(cardReaderInfo);
					}
					else
					{
						// UnableToDetermineSerialNumber is true only when the serial lookup failed
						// outright, as opposed to returning a value that fails the format check.
						foreach (string cardReaderName in group)
						{
							CardReaderInfo cardReaderInfo = new CardReaderInfo(serialNumber, false, serialNumber == null);
							cardReaderInfo.Slots.Add(new CardReaderSlotInfo(cardReaderName, IsCardReaderContactless(cardReaderName)));
							result.Add(cardReaderInfo);
						}
					}
				}

				return result;
			}
			finally
			{
				winSCard.SCardReleaseContext(context);
			}
		}

		/// <summary>
		/// Any exception while opening or querying the reader yields null. The logger passed in
		/// discards all messages.
		/// </summary>
		public static string GetCardReaderSerialNumber(IntPtr context, string cardReaderName)
		{
			try
			{
				using (var cardReader = CardReader.GetCardReader(cardReaderName, EncodingType.Wired, logger: (level, message) => { }))
				{
					return cardReader.GetCardReaderSerialNumber();
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static bool IsCardReaderContactless(string cardReaderName)
		{
			if (string.IsNullOrEmpty(cardReaderName))
			{
				return false;
			}

			return CardReader.IsContactless(cardReaderName);
		}

		/// <summary>
		/// The serial must be non-empty and contain only digits or upper-case letters: "A1B2"
		/// passes, but "a1b2" and "A-1" do not.
		/// </summary>
		public static bool IsSerialNumberReal(string serialNumber) =>
			!string.IsNullOrEmpty(serialNumber) && serialNumber.All(character => char.IsDigit(character) || char.IsUpper(character));
	}
}

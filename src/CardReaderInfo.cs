/*
 * Describes one physical card reader as a serial number plus its slots. Whether it has contact or
 * contactless slots is worked out from the slot list each time those properties are read.
 */
using System.Collections.Generic;
using System.Linq;

namespace CardEncoding
{
	public class CardReaderInfo
	{
		public string SerialNumber { get; }

		public bool HasRealSerialNumber { get; }

		public bool HasContactSlot => Slots.Any(slot => !slot.IsContactless);

		public bool HasContactlessSlot => Slots.Any(slot => slot.IsContactless);

		public bool UnableToDetermineSerialNumber { get; }

		/// <summary>
		/// Starts empty and is filled by the caller after construction.
		/// </summary>
		public List<CardReaderSlotInfo> Slots { get; } = new List<CardReaderSlotInfo>();

		public CardReaderInfo(string serialNumber, bool hasRealSerialNumber, bool unableToDetermineSerialNumber = false)
		{
			SerialNumber = serialNumber;
			HasRealSerialNumber = hasRealSerialNumber;
			UnableToDetermineSerialNumber = unableToDetermineSerialNumber;
		}
	}
}

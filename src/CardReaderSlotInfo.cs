/*
 * Holds the name and contact type of one reader slot, both fixed at construction.
 */
namespace CardEncoding
{
	public class CardReaderSlotInfo
	{
		public string Name { get; }

		public bool IsContactless { get; }

		public CardReaderSlotInfo(string name, bool isContactless)
		{
			Name = name;
			IsContactless = isContactless;
		}
	}
}

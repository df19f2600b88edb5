// Stand-in for the Prox layout model of the outside CCIParser library that no registry serves.
namespace CCIParser.Chip.ProxCard
{
    public class ProxCardInstructions : IEncodingInstructions
    {
        public CardNumberFormat CardNumberFormat { get; set; }
    }
}

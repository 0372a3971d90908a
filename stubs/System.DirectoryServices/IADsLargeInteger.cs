// Stand-in for the ADSI COM type library ActiveDs (Windows only): the large integer that ADSI
// gives for attributes of the Large Integer syntax.
namespace ActiveDs
{
    public interface IADsLargeInteger
    {
        int HighPart { get; }
        int LowPart { get; }
    }

    public class LargeInteger : IADsLargeInteger
    {
        public int HighPart { get; set; }
        public int LowPart { get; set; }
    }
}

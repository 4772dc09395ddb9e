/*
 * Holds per-pattern figures that Tagging.GetSerializeString writes as one <p> element.
 */
namespace DDCDropBox
{
    public struct PatternElement
    {
        public int RiskLevel;
        public int count;
        public string Confidence;
        public int Monetary;
        public string TemplateNames;
    }
}

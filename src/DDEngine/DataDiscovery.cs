using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DDCDropBox;
using XMLManager;

namespace DDEngine
{
    /// <summary>
    /// Counts the patterns of every tag of every template of a profile in a file's text and builds
    /// the tag strings that the scan writes: the pattern list, the compliance totals and the pattern
    /// list with template names for the database.
    /// </summary>
    public class DataDiscovery : IDisposable
    {
        private Profile m_Profile;

        public DataDiscovery(Profile objProfile)
        {
            m_Profile = objProfile;
        }

        /// <summary>
        /// Returns "&lt;ps&gt;&lt;p&gt;...&lt;/p&gt;&lt;/ps&gt;" and sets strTagCompliance to
        /// "&lt;crm&gt;&lt;cps&gt;&lt;t&gt;template&lt;/t&gt;...&lt;/cps&gt;&lt;rlt&gt;R&lt;/rlt&gt;&lt;mvt&gt;M&lt;/mvt&gt;&lt;count&gt;C&lt;/count&gt;&lt;/crm&gt;",
        /// where RLT adds risk times count, MVT monetary times count and COUNT the counts, each
        /// pattern name counted once. A pattern that cannot be evaluated marks objError unsuccessful.
        /// </summary>
        public string GetSensitiveInfo(string strText, ref ErrorDetail objError, ref string strTagCompliance, ref string strDBTag)
        {
            Dictionary<string, PatternElement> mapPatternCollection = new Dictionary<string, PatternElement>();
            string strTemplates = string.Empty;
            int iRLT = 0, iMVT = 0, iCount = 0;

            foreach (Template template in m_Profile.Templates.TemplateList)
            {
                foreach (Tag tag in template.Tags.TagList)
                {
                    foreach (Pattern pattern in tag.Patterns.PatternList)
                    {
                        int iMatches;
                        try
                        {
                            iMatches = CountMatches(pattern, strText);
                        }
                        catch (ArgumentException ex)
                        {
                            objError.bIsSuccess = false;
                            objError.strErrorMessage = ex.Message;
                            continue;
                        }
                        if (iMatches == 0)
                        {
                            continue;
                        }

                        PatternElement element;
                        if (mapPatternCollection.TryGetValue(pattern.Name, out element))
                        {
                            if (Array.IndexOf(element.TemplateNames.Split(';'), template.Name) < 0)
                            {
                                element.TemplateNames = element.TemplateNames + ";" + template.Name;
                            }
                        }
                        else
                        {
                            element = new PatternElement { RiskLevel = pattern.RiskLevel, count = iMatches, Confidence = pattern.Confidence, Monetary = pattern.Monetary, TemplateNames = template.Name };
                            iRLT += pattern.RiskLevel * iMatches;
                            iMVT += pattern.Monetary * iMatches;
                            iCount += iMatches;
                        }
                        mapPatternCollection[pattern.Name] = element;

                        string strTemplateTag = "<t>" + template.Name + "</t>";
                        if (!strTemplates.Contains(strTemplateTag))
                        {
                            strTemplates = strTemplates + strTemplateTag;
                        }
                    }
                }
            }

            strTagCompliance = "<crm><cps>" + strTemplates + "</cps><rlt>" + iRLT + "</rlt><mvt>" + iMVT + "</mvt><count>" + iCount + "</count></crm>";
            using (Tagging tg = new Tagging())
            {
                strDBTag = tg.GetSerializeString(mapPatternCollection, true);
                return tg.GetSerializeString(mapPatternCollection);
            }
        }

        /// <summary>
        /// String matches in any case, Case Sensitive String exactly, Regular Expression as written.
        /// </summary>
        private static int CountMatches(Pattern pattern, string strText)
        {
            switch (pattern.Type)
            {
                case Macro.REGULAREXP:
                    return Regex.Matches(strText, pattern.Expression).Count;
                case Macro.CASESENSITIVESTRING:
                    return Regex.Matches(strText, Regex.Escape(pattern.Expression)).Count;
                default:
                    return Regex.Matches(strText, Regex.Escape(pattern.Expression), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count;
            }
        }

        public void Dispose()
        {
            m_Profile = null;
        }
    }
}

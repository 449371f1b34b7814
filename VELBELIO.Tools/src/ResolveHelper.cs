/*
 * Parses text made of <label sort='key'>value</label> blocks into a dictionary by pairing the i-th
 * sort value with the i-th body text. Both overloads parse the same way. The second one also stops
 * once the entry index reaches the count of a supplied options dictionary, except for the two
 * listed question types.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace VELBELIO.Tools
{
    /// <summary>
    /// 解析字符串公共类
    /// </summary>
    public class ResolveHelper
    {
        /// <summary>
        /// 题库内容解析
        /// </summary>
        /// <param name="content">题库记录的content字段</param>
        /// <returns>解析后的dictionay</returns>
        public static Dictionary<string, string> ResolveContent(string content, string labelSign)
        {
            Dictionary<string, string> Dic_List = new Dictionary<string, string>();
            List<string> key = new List<string>();
            List<string> value = new List<string>();

            // Null or empty content yields an empty dictionary.
            if (!string.IsNullOrEmpty(content))
            {
                // labelSign is inserted into the pattern unescaped, and the match needs exactly
                // one space and single quotes; for example, <item sort='A'> yields key A.
                Regex r_sort = new Regex("(?<=<" + labelSign + " sort=').*?(?='>)", RegexOptions.IgnoreCase);
                MatchCollection m = r_sort.Matches(content);
                foreach (Match n in m)
                {
                    key.Add(n.Value);
                }

                // Any "'>" starts a value, and Singleline lets values span lines; the lazy .*?
                // stops at the first closing tag.
                Regex r_contect = new Regex("(?<='>).*?(?=</" + labelSign + ">)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                m = r_contect.Matches(content);
                foreach (Match n in m)
                {
                    value.Add(n.Value);
                }
                // Keys drive the loop, so there must be at least as many values as keys, or
                // value[i] throws ArgumentOutOfRangeException.
                for (int i = 0; i < key.Count; i++)
                {
                    // Duplicate keys get "s" appended until they are unique: keys A, A, A become
                    // A, As, Ass.
                    while (Dic_List.ContainsKey(key[i]))
                    {
                        key[i] = key[i] + "s";
                    }
                    Dic_List.Add(key[i], value[i]);
                }
            }
            return Dic_List;
        }

        /// <summary>
        /// 题库内容解析
        /// 输出选项与素材 时需要对应题型决定是否取选项个数,避免输出过多
        /// </summary>
        /// <param name="content">题库记录的content字段</param>
        /// <returns>解析后的dictionay</returns>
        public static Dictionary<string, string> ResolveContent(string content, string labelSign, string queType, System.Collections.Generic.Dictionary<string, string> options)
        {
            Dictionary<string, string> Dic_List = new Dictionary<string, string>();
            List<string> key = new List<string>();
            List<string> value = new List<string>();

            if (!string.IsNullOrEmpty(content))
            {
                Regex r_sort = new Regex("(?<=<" + labelSign + " sort=').*?(?='>)", RegexOptions.IgnoreCase);
                MatchCollection m = r_sort.Matches(content);
                foreach (Match n in m)
                {
                    key.Add(n.Value);
                }
             
                Regex r_contect = new Regex("(?<='>).*?(?=</" + labelSign + ">)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                m = r_contect.Matches(content);
                foreach (Match n in m)
                {
                    value.Add(n.Value);
                }
                for (int i = 0; i < key.Count; i++)
                {
                    if (options != null)
                    {
                        // Only the count of options is used: with 4 options and 6 keys, other
                        // question types keep the first 4 entries, while the two listed types keep
                        // all 6.
                        if (i >= options.Count)
                        {
                            if (queType != "阅读题" && queType != "判断题")
                            {
                                break;
                            }
                        }
                    }
                    while (Dic_List.ContainsKey(key[i]))
                    {
                        key[i] = key[i] + "s";
                    }
                    Dic_List.Add(key[i], value[i]);
                }
            }
            return Dic_List;
        }
    }
}

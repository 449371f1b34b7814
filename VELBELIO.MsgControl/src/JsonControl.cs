/*
 * Pulls one field's value out of a JSON object text by splitting on commas, colons, quotes and
 * brackets, without a full parser. Both methods drop the first and last characters as the outer
 * braces, strip quotes from keys and scalar values, and return an empty string when the field is
 * not found.
 */
using System;
using System.Collections.Generic;


namespace VELBELIO.MsgControl
{
    public class JsonControl
    {

        /// <summary>
        /// 获取Json字段的值（简易解析）
        /// </summary>
        /// <param name="json">Json字符串</param>
        /// <param name="fieldName">字段名</param>
        /// <returns></returns>
        public string GetValue_SimpleJson(string json, string fieldName)
        {
            //截掉json的第一个和最后一个字符          
            json = json.Substring(1, json.Length - 2);
            // 以逗号分割 再统统以冒号分割
            string[] outside = json.Split(',');
            // Suits flat objects whose values contain no commas. A value with one colon, such as a
            // time, is rejoined: {"t":"12:30"} splits into t, 12 and 30 and returns 12:30.
            // Anything after a second colon is lost.
            foreach (var item in outside)
            {
                string[] whole = item.Split(':');
                if (whole[0].Replace("\"", "") == fieldName)
                {
                    if(whole.Length>2)
                    return whole[1].Replace("\"", "")+":"+whole[2].Replace("\"", "");
                    return whole[1].Replace("\"", "");
                } 
            }
            return "";
        }


        /// <summary>
        /// 获取对应json字段的值（复杂解析）
        /// </summary>
        /// <param name="json">Json字符串</param>
        /// <param name="fieldName">字段名</param>
        /// <returns>返回Json值</returns>        
        public string GetValue_SecondaryJson(string json, string fieldName)
        {
            //截掉json的第一个和最后一个字符          
            json = json.Substring(1, json.Length - 2);
            //第一层  分为两个集合
            List<string> Ljson = new List<string>();
            List<string> Rjson = new List<string>();

            //先将左括号 右括号 以冒号分割
            string[] first = json.Split(':');
            Ljson.Add(first[0]);
            // Each middle piece holds one value followed by the next key; {"a":[1,2],"b":"x"}
            // gives the pieces "a", then [1,2],"b", then "x". A piece with an odd number of
            // quotes, or with unclosed braces or brackets, is glued onto the next piece before it
            // is split.
            for (int i = 1; i < first.Length - 1; i++)
            {
                //值中的引号或括号未闭合（字符串含冒号、嵌套对象）时与下一段合并
                if (first[i].Split('"').Length % 2 == 0 || first[i].Split('{').Length > first[i].Split('}').Length || first[i].Split('[').Length > first[i].Split(']').Length)
                {
                    first[i + 1] = first[i] + ":" + first[i + 1];
                    continue;
                }
                //代表第一层包含对象(比较复杂)
                if (first[i].IndexOf("],") > 0 || first[i].IndexOf("},") > 0)
                {
                    // Nested values split at the last closing bracket: in [1,2],"b" that is the ],
                    // so [1,2] becomes the value of a and "b" the next key.
                    int end = Math.Max(first[i].LastIndexOf(']'), first[i].LastIndexOf('}'));
                    Ljson.Add(first[i].Substring(end + 1).Replace(",", ""));
                    Rjson.Add(first[i].Substring(0, end + 1));
                }
                else
                {
                    // Scalars split at the first comma, with the value before it and the next key
                    // after it.
                    Ljson.Add(first[i].Split(',')[1]);
                    Rjson.Add(first[i].Split(',')[0]);
                }

            }
            // The last piece is the final value, which keeps Ljson and Rjson aligned by index.
            Rjson.Add(first[first.Length - 1]);
            //比对字段名
            for (int i = 0; i < Ljson.Count; i++)
            {
                if (Ljson[i].Replace("\"", "") == fieldName)
                {
                    //判断项目是否是数组
                    if (Rjson[i].IndexOf("[") >= 0)
                    {
                        return Rjson[i];
                    }
                    else
                    {
                        return Rjson[i].Replace("\"", "");
                    }
                }
            }
            return "";


        }


    }
}

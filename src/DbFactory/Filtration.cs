using System;

namespace DbFactory
{
    /**
 * 处理SQl语句可能带来危害的字符，以阻止单引号和HTML标记的非法输入
 */
    class Filtration
    {
        public Filtration()
        { 
        
        }

        /// <summary>
        /// 处理SQl语句可能带来危害的字符，以阻止单引号和HTML标记的非法输入
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ClearString(string s)
        {
            if (null == s)
            {
                return null;
            }
            else
            {
                s = s.Replace("'", "&quot;"); //SQL Command for escape single quote
                s = s.Replace(">", "&gt;"); //filter >
                s = s.Replace("<", "&lt;"); //filter <
                s = s.Replace("--", "—"); //filter --
                return s;
            }
        }

        /// <summary>
        /// 恢复字符
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string ReClearString(string s)
        {
            if (null == s)
            {
                return null;
            }
            else 
            {
                s = s.Replace("—", "--"); //restore --
                s = s.Replace("&quot;", "'"); //SQL Command for escape single quote
                s = s.Replace("&gt;", ">"); //filter >
                s = s.Replace("&lt;", "<"); //filter <
                return s;
            }
        }
    }
}

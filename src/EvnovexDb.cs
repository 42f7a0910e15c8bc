/*
 * Rewrites a CREATE TABLE statement with one column per line: whitespace is collapsed, spaces
 * around commas and brackets are dropped, a newline and four-space indent go after each comma and
 * after the first "(", and commas inside nested brackets are joined back.
 */
using System;
using Microsoft.Data.Sqlite; //请包含 sqlite.dll的安装， 下载地址:https://www.sqlite.org/download.html
namespace GardeTix {
    public class EvnovexDb {
        public static string FormatCreateTabSql(string sql) {
            string s = "";
            s = EvnovexPhp.preg_replace(@"\s*\n\s*", " ",    sql); //去新行, 换成空格免得两词连在一起
            s = EvnovexPhp.preg_replace(@"\s+", " ", s);   //去多余空格
            s = EvnovexPhp.preg_replace(@"\s*,\s*", ",", s);   //去掉逗号前后空格
            s = EvnovexPhp.preg_replace(@"\(\s*", "(", s);   //去掉括号左侧空格
            s = EvnovexPhp.preg_replace(@"\s*\)", ")", s);   //去掉括号右侧空格
            s = EvnovexPhp.preg_replace(@",", ",\n    ", s);   //逗号后换行缩进
            s = EvnovexPhp.preg_replace(@"\)$", "\n)", s);   //末尾右括号前换行
			int iPos= s.IndexOf("(");
			s = s.Substring(0, iPos+1) + "\n    " + s.Substring(iPos+1);
			//去掉形如: ( 5, 6)之类型样的变异
            string[][] arr = EvnovexPhp.preg_match_all(@"/(\([^\)\(]+,\n[^\)\(]+\))/s", s);
            if (arr != null) {
                foreach (string row in arr[1]) {
                    if (row.StartsWith("(\n")) continue; // 整个列表(无括号列时)不合并
                    string row2 = EvnovexPhp.preg_replace(@"\s*\n\s*", "", row);
                    s = s.Replace(row, row2);
                }
            }
            return s;
        }
    }
}

/*
 * Reads key=value settings from a text file into a dictionary where each key maps to every value
 * given for it, then looks values up without regard to case. ParseFile resolves and checks the
 * path, opens the file and passes the stream to ParseStream. ParseStream strips # and // remarks,
 * joins a brace block spread over several lines into one line, and splits each entry at its first
 * '='. ReadValue and ReadValueFromStream parse first and then ask GetValue, which joins repeated
 * values with ';'.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Hashing
{
  public static class ConfigFileReader
  {
    public static string ReadValue(string path, string key)
    {
      Dictionary<string, List<string>> p = ParseFile(path);
      return GetValue(p, key);
    }

    public static string ReadValueFromStream(FileStream fs, string key)
    {
      Dictionary<string, List<string>> p = ParseStream(fs);
      return GetValue(p, key);
    }

    public static Dictionary<string, List<string>> ParseFile(string path)
    {
      // A path made only of whitespace is rejected the same way as a null or empty one.
      if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(path.Trim())) throw new Exception("path is null");
      path = Path.GetFullPath(path);
      if (!File.Exists(path)) throw new Exception("Can't found \"" + path + "\"");
      using (FileStream fs = File.OpenRead(path))
      {
        return ParseStream(fs);
      }
    }

    public static Dictionary<string, List<string>> ParseStream(FileStream fs)
    {
      if (fs == null) return null;
      // Rewinds so that a stream already read elsewhere is parsed from its start, which needs a
      // seekable stream.
      fs.Seek(0, SeekOrigin.Begin);
      StreamReader sr = new StreamReader(fs);
      Dictionary<string, List<string>> dic = new Dictionary<string, List<string>>();

      string tmpKey = "";
      string tmpValue = "";
      string tmp = sr.ReadLine();
      while (tmp != null)
      {
        tmp = RemoveRemark(tmp);
        // Blank and remark-only lines come back from RemoveRemark as null or empty and are
        // skipped. A line with no '{', or one ending in '}', is a whole entry, so "a = {1 2}"
        // yields key "a" and value "{1 2}".
        if (string.IsNullOrEmpty(tmp))
        { }
        else if (tmp.IndexOf('{') == -1 || tmp[tmp.Length - 1] == '}')  //单行，或 {} 在同一行
        {
          tmpKey = "";
          tmpValue = "";
          if (LoadaSingleLine(tmp, ref tmpKey, ref tmpValue))
          {
            AddKeyValue(dic, tmpKey, tmpValue);
          }
        }
        else  //多行 {}...
        {
          // A '{' with no closing '}' at the end of its line starts a block. Each following
          // non-blank line is appended after a space until the joined text ends in '}' or the
          // stream ends, so "k = {", "x", "}" becomes "k = { x }".
          string mutiline = tmp;
          tmp = sr.ReadLine();
          while (tmp != null)
          {
            tmp = RemoveRemark(tmp);
            if (string.IsNullOrEmpty(tmp))
            {
              tmp = sr.ReadLine();
              continue;
            }

            mutiline = mutiline + ' ' + tmp;  //去除回车换行
            if (mutiline[mutiline.Length - 1] == '}')
            {
              break;
            }
            tmp = sr.ReadLine();
          }
          tmpKey = "";
          tmpValue = "";
          if (LoadaSingleLine(mutiline, ref tmpKey, ref tmpValue))
          {
            AddKeyValue(dic, tmpKey, tmpValue);
          }

        }
        // Also reached after a block, so reading resumes at the line after the one that closed it.
        tmp = sr.ReadLine();
      }
      return dic;
    }


    //返回  ; 链接value值
    private static string GetValue(Dictionary<string, List<string>> values, string key)
    {
      if (values == null) return "";
      // Scans every entry and compares lower-cased keys, so if "Port" and "port" were stored as
      // separate keys, the first one met in enumeration order wins.
      key = key.ToLower();
      foreach (string k in values.Keys)
      {
        string lower = k.ToLower();
        if (lower == key)
        {
          List<string> list = values[k];
          // A single value is returned as is, while a=1 and a=2 come back as "1;2". A missing key
          // gives "".
          if (list.Count == 1) return list[0];
          string[] arr = list.ToArray();
          return string.Join(";", arr);
        }
      }
      return "";
    }

    //去除 # 及 // 后面的,注释
    private static string RemoveRemark(string str)
    {
      if (string.IsNullOrEmpty(str)) return str;
      // Only tabs and spaces are trimmed. '//' is searched for only when there is no '#', and the
      // text is cut there, so "x = 1 // a" gives "x = 1".
      str = str.Trim(new char[] { '\t', ' ' });
      if (string.IsNullOrEmpty(str)) return null;
      else if (str[0] == '#') return null;  //起始为#，非正常配置项
      else if (str.StartsWith("//"))
        return null;  //起始为//，非正常配置项
      int index = str.IndexOf('#');
      if (index == -1) index = str.IndexOf("//");
      if (index == -1) return str;
      else
      {
        str = str.Substring(0, index).Trim(new char[] { '\t', ' ' });
      }
      return str;
    }

    private static void AddKeyValue(Dictionary<string, List<string>> dic, string key, string value)
    {
      // Entries with an empty key or value are dropped. A repeated key appends to its list,
      // keeping the values in file order.
      if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) return;
      if (dic.ContainsKey(key))
      {
        dic[key].Add(value);
      }
      else
      {
        dic.Add(key, new List<string>());
        dic[key].Add(value);
      }
    }

    private static bool LoadaSingleLine(string str, ref string key, ref string value)
    {
      if (string.IsNullOrEmpty(str)) return false;
      int index = str.IndexOf('=');
      // Splits at the first '=' only, so "a=b=c" gives key "a" and value "b=c". Text that starts
      // or ends with '=' is refused, and both halves go through RemoveRemark to trim the spaces
      // around '='.
      if (index == -1 || index == 0 || index == str.Length - 1) return false;  //为判是否有有效的值
      key = str.Substring(0, index);
      key = RemoveRemark(key);
      if (string.IsNullOrEmpty(key)) return false;
      value = str.Substring(index + 1);
      value = RemoveRemark(value);
      if (string.IsNullOrEmpty(value)) return false;
      return true;
    }
  }
}

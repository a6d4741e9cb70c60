/*
 * Reads, edits and writes INI-style text files that hold named sections of key=value lines.
 * IniSetting parses a file into an ordered array of ClassSegment objects, each holding ClassKey
 * entries, and writes that array back by rewriting the whole file. The static SaveKey and GetKey
 * wrap the load-edit-save cycle for one key. A ClassKey can carry a value stored behind a "[S]"
 * prefix: it is decoded on parse and encoded again when written.
 */
using System;
using System.IO;

namespace CommonClassLibrary
{
    public class IniSetting
    {
        /// <summary>
        /// Stays null until the first segment is added, and goes back to null when the last one is
        /// deleted, so callers check for null before looping.
        /// </summary>
        private ClassSegment[] SegmentList = null;
        /// <summary>
        /// 保存Key-Value对
        /// </summary>
        public static void SaveKey(string sFileName, string sSegmentName, string sKeyName, string sKeyValue)
        {
            // Records whether the file was just created empty, which lets the next step add a new
            // section without searching the file.
            bool bIsCreateFile = false;

            if (!File.Exists(sFileName))
            {
                StreamWriter sw = File.CreateText(sFileName);
                sw.Close();
                bIsCreateFile = true;
            }
            // A file that cannot be read is left as it is, not rewritten with the new key alone.
            IniSetting iniSeting = new IniSetting();
            if (!iniSeting.InitilizeFromFile(sFileName))
                return;
            // For a freshly created empty file, SegmentList is still null after loading, so this
            // returns -2 rather than -1; the test below treats any negative result as "no such
            // section".
            int iIndex = iniSeting.findSegment(sSegmentName);
            if (bIsCreateFile || iIndex < 0)//如果没有文件 || 没有节点，创建之。
            {
                ClassSegment classSegment = new ClassSegment { Name = sSegmentName };
                ClassKey classKey = new ClassKey { Name = sKeyName, Value = sKeyValue };
                classSegment.addKey(classKey);

                // Sections are appended after all existing ones, so the new section is written
                // last.
                iniSeting.addSegment(classSegment);
            }
            else
            {
                ClassSegment desClassSegment = iniSeting.getItem(iIndex);
                bool bIsKeyExist = desClassSegment.CheckKeyExist(sKeyName);
                // An existing key gets the new value with encrypt set to false, so a value that
                // was stored with the "[S]" prefix is written back as plain text.
                if (bIsKeyExist)
                    desClassSegment.setKeyValue(sKeyName, sKeyValue, false);
                else
                {
                    ClassKey classKey = new ClassKey { Name = sKeyName, Value = sKeyValue };
                    desClassSegment.addKey(classKey);
                }
            }
            // Rewrites the file from the parsed model, so only sections and keys that were parsed
            // are written back out. The status code from SaveToFile is ignored.
            iniSeting.SaveToFile(sFileName);
        }

        /// <summary>
        /// 获取指定文件的键值对
        /// </summary>
        public static string GetKey(string sFileName, string sSegmentName, string sKeyName)
        {
            // A missing file gives null, while a file that lacks the section or key gives "" from
            // getKeyValue, so callers can tell the two cases apart.
            if (!File.Exists(sFileName))
                return null;

            IniSetting iniSeting = new IniSetting(sFileName);
            return iniSeting.getKeyValue(sSegmentName, sKeyName);
        }

        /// <summary>
        /// Returns -1, not 0, when there are no segments. Loops written as i &lt; Length then
        /// simply do not run.
        /// </summary>
        public int Length
        {
            get
            {
                if (SegmentList == null)
                    return (-1);
                else
                    return SegmentList.Length;
            }
        }
        /// <summary>
        /// 根据给出的索引输出ClassSegment
        /// </summary>
        public ClassSegment getItem(int idx)
        {
            if (SegmentList == null)
                return null;
            if ((idx >= Length) || idx < 0) return null;
            return SegmentList[idx];
        }

        public void addSegment(ClassSegment obj)
        {
            if (obj == null)
                return;
            if (SegmentList == null)
            {
                SegmentList = new ClassSegment[1];
                SegmentList[0] = obj;
            }
            else
            {
                int i;
                // Each add copies the whole array into a new array one slot larger. Names are not
                // checked, so duplicate section names can coexist and lookups find only the first
                // one.
                ClassSegment[] newList = new ClassSegment[SegmentList.Length + 1];
                for (i = 0; i < SegmentList.Length; i++)
                    newList[i] = SegmentList[i];

                newList[i] = obj;
                SegmentList = newList;
            }
        }

        /// <summary>
        /// 根据给定的名称找出对应的Segment 角标
        /// </summary>
        public int findSegment(string name)
        {
            // Returns -2 when no segments exist, -1 when the name is absent, and otherwise the
            // index of the first match. The name comparison is case-sensitive.
            if (SegmentList == null)
                return (-2);
            for (int i = 0; i < SegmentList.Length; i++)
            {
                if (SegmentList[i].Name.Equals(name))
                {
                    return i;
                }
            }
            return (-1);
        }



        public void deleteSegment(int index)
        {
            if (SegmentList == null)
                return;
            if ((index < 0) || (index >= SegmentList.Length))
                return;
            // Deleting the only segment sets the list back to null instead of leaving a
            // zero-length array, which keeps Length at -1.
            if (SegmentList.Length == 1)
            {
                SegmentList = null;
                return;
            }
            // Copies the entries before index, then shifts the entries after it down by one. For
            // example, deleting index 1 of [A,B,C] gives [A,C].
            ClassSegment[] newSegment = new ClassSegment[Length - 1];
            for (int i = 0; i < index; i++)
                newSegment[i] = SegmentList[i];
            for (int i = index + 1; i < SegmentList.Length; i++)
                newSegment[i - 1] = SegmentList[i];
            SegmentList = newSegment;
        }



        public IniSetting()
        {
            SegmentList = null;
        }
        public IniSetting(string fname)
        {
            InitilizeFromFile(fname);
        }
        /// <summary>
        /// 得到对应的Key
        /// </summary>
        public string getKeyValue(string segname, string key)
        {
            // Only the first section with a matching name is searched; a missing section or key
            // both give "".
            if (SegmentList == null)
                return "";
            for (int i = 0; i < SegmentList.Length; i++)
            {
                if (SegmentList[i].Name.Equals(segname))
                {
                    return SegmentList[i].getKeyValue(key);
                }
            }
            return "";
        }
        /// <summary>
        /// 更新对应Key的值
        /// </summary>
        public void setKeyValue(string segname, string key, string values, Boolean encrypt)
        {
            ClassSegment seg;

            // Unlike getKeyValue, this loop does not stop at the first match, so every section
            // with that name gets the update. A key that does not exist is not created.
            for (int i = 0; i < SegmentList.Length; i++)
            {
                if (SegmentList[i].Name.Equals(segname))
                {
                    seg = SegmentList[i];
                    seg.setKeyValue(key, values, encrypt);
                }
            }
        }
        /// <summary>
        /// 从文件读取
        /// </summary>
        public Boolean InitilizeFromFile(string fileName)
        {
            // Clearing the list first means a failed open leaves the object empty rather than
            // holding data from an earlier load.
            SegmentList = null;
            if (fileName == null) return false;
            fileName = fileName.Trim();
            if (fileName.Length <= 0) return false;
            StreamReader sr;
            try
            {
                sr = new StreamReader(fileName);
            }
            catch
            {
                return false;
            }
            ClassSegment curseg;
            String buf, segTmpName;
            ClassKey key;
            // Keys that appear before the first [section] line are added to this placeholder,
            // which is never added to SegmentList, so those keys are dropped.
            curseg = new ClassSegment();
            curseg.Name = "NULL";
            while (sr.Peek() >= 0)
            {
                buf = sr.ReadLine();
                buf = buf.Trim();
                // Lines of one character or less, including blank lines, are skipped.
                if (buf.Length > 1)
                {
                    // A header needs "[" as its first character and "]" as its last after
                    // trimming. "[]" yields an empty name and is skipped by the check below.
                    if (buf.Substring(0, 1).Equals("[") && buf.Substring(buf.Length - 1, 1).Equals("]"))
                    {
                        segTmpName = buf.Substring(1, buf.Length - 2);

                        if (segTmpName == null) continue;
                        if (segTmpName.Length <= 0) continue;

                        ClassSegment classSegment = new ClassSegment();
                        classSegment.Name = segTmpName.Trim();
                        addSegment(classSegment);
                        // Later key lines go into this newest section. A repeated header starts a
                        // separate segment with the same name instead of merging with the first.
                        curseg = classSegment;
                    }
                    else
                    {
                        if (buf.Length > 0)
                        {
                            key = new ClassKey();
                            // Lines without a usable "=" fail to parse and are silently ignored,
                            // including lines meant as comments.
                            if (key.InitilizeFromString(buf) == true)
                            {
                                curseg.addKey(key);
                            }
                        }
                    }
                }
            }
            sr.Close();
            return true;
        }
        /// <summary>
        /// 输出到文件
        /// </summary>
        public short SaveToFile(string fileName)
        {
            StreamWriter sw;
            try
            {
                // Opens with append set to false, so the file is truncated and fully rewritten.
                // Open failures are reported as 1 for IOException and 2 for
                // UnauthorizedAccessException; 0 means written.
                sw = new StreamWriter(fileName, false);

            }
            catch (IOException)
            {
                return 1;
            }
            catch (UnauthorizedAccessException)
            {
                return 2;
            }
            try
            {
                for (int i = 0; i < Length; i++)
                {
                    // A blank line goes before every section header, so a saved file begins with
                    // an empty line.
                    sw.WriteLine("");
                    sw.WriteLine("[" + SegmentList[i].Name + "]");
                    for (int j = 0; j < SegmentList[i].Length; j++)
                    {
                        // Null slots left by ClassSegment.deleteKey are skipped here, which is how
                        // deleted keys disappear from the file.
                        if (SegmentList[i].getItem(j) != null)
                            sw.WriteLine(SegmentList[i].getItem(j).toString());
                    }
                }
            }
            finally
            {
                sw.Close();
            }
            return 0;
        }



    }

    /// <summary>
    /// Holds one section's name and its keys in insertion order. Keys are kept in an array that is
    /// grown on each add, and deleted keys are left as null slots.
    /// </summary>
    public class ClassSegment
    {
        /* *******************************************
         * 段(Segment)
         * 由若干个键值对组成
         * 有字段名
         * *******************************************/


        /// <summary>
        /// Section
        /// </summary>
        public string Name = "";
        /// <summary>
        /// 该段所有的键值对
        /// </summary>
        private ClassKey[] keyList = null;

        /// <summary>
        /// Like IniSetting.Length, reports -1 for a section that has never had a key.
        /// </summary>
        public int Length
        {
            get
            {
                if (keyList == null)
                    return (-1);
                else
                    return keyList.Length;
            }
        }
        public ClassKey getItem(int idx)
        {
            if (idx < keyList.Length && idx >= 0)
            {
                return keyList[idx];
            }
            return null;
        }
        /// <summary>
        /// 该段内是否包含指定的key
        /// </summary>
        public Boolean CheckKeyExist(string key)
        {
            if (keyList == null)
                return false;
            for (int i = 0; i < keyList.Length; i++)
            {
                // Null slots from deleteKey are skipped. Matching is case-sensitive and uses the
                // key name only.
                if (keyList[i] != null && keyList[i].Name.Equals(key))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 得到指定关键字的值
        /// </summary>
        public string getKeyValue(string key)
        {
            if (keyList == null)
                return "";
            for (int i = 0; i < keyList.Length; i++)
            {
                if (keyList[i] != null && keyList[i].Name.Equals(key))
                {
                    return keyList[i].Value;
                }
            }
            return "";
        }
        /// <summary>
        /// 写入指定关键字的值
        /// </summary>
        public void setKeyValue(string key, string values, Boolean encrypt)
        {
            if (keyList == null)
                return;
            for (int i = 0; i < keyList.Length; i++)
            {
                // Updates every key with this name, not just the first, and sets its encrypt flag,
                // which decides whether toString writes the value with the "[S]" prefix.
                if (keyList[i] != null && keyList[i].Name.Equals(key))
                {
                    keyList[i].Value = values;
                    keyList[i].ifEncrypt = encrypt;
                }
            }
        }

        public void deleteKey(string key)
        {
            for (int i = 0; i <= (Length - 1); i++)
            {
                if (keyList[i] != null)
                {
                    if (keyList[i].Name.Equals(key))
                    {
                        // The slot is set to null instead of being removed, so Length still counts
                        // it. The other lookups and SaveToFile skip null slots.
                        keyList[i] = null;
                    }
                }
            }
        }
        public ClassSegment()
        {
            Name = "";
            keyList = null;
        }

        /// <summary>
        /// add a ClassKey to the end of this Segment
        /// </summary>
        public void addKey(ClassKey key)
        {
            if (key == null)
                return;
            if (keyList == null)
            {
                keyList = new ClassKey[1];
                keyList[0] = key;
            }
            else
            {
                int i;
                // Grows the array by one and copies the old keys over, so adding n keys copies
                // about n²/2 references in total.
                ClassKey[] newList = new ClassKey[keyList.Length + 1];
                for (i = 0; i < keyList.Length; i++) newList[i] = keyList[i];
                newList[i] = key;
                keyList = newList;
            }
        }

    }

    /// <summary>
    /// One key=value pair. The value is held in decoded form in memory, and ifEncrypt decides
    /// whether toString writes it in the digit-encoded form behind "[S]".
    /// </summary>
    public class ClassKey
    {
        /// <summary>
        /// key name
        /// </summary>
        public string Name;
        /// <summary>
        /// key值
        /// </summary>
        public string Value;
        /// <summary>
        /// true-加密 false-不加密
        /// </summary>
        public Boolean ifEncrypt;
        /// <summary>
        /// Set only by the string constructor. The default constructor leaves it false.
        /// </summary>
        public Boolean ifValid = false;
        /// <summary>
        /// 加解密所用常数
        /// </summary>
        private string encryptConst = "2928718";
        /// <summary>
        /// Filled from encryptConst by processConst before each encode or decode. Its seven slots
        /// match the index % 7 used to pick a digit.
        /// </summary>
        private char[] strCon = new char[7];


        public ClassKey()
        {
            ifEncrypt = false;
            Value = "";
            Name = "";
        }

        public ClassKey(string buf)
        {
            ifValid = InitilizeFromString(buf);
        }

        /// <summary>
        /// 返回字符串值
        /// </summary>
        public string toString()
        {
            string str = Name + "=";
            if (ifEncrypt)
            {
                // The "[S]" marker placed here is what InitilizeFromString looks for to decode the
                // value again.
                str += "[S]" + EncryptValue(Value);
            }
            else str += Value;
            return str;
        }
        /// <summary>
        /// 初始化
        /// </summary>
        public Boolean InitilizeFromString(string buf)
        {
            ifEncrypt = false;
            Value = "";
            Name = "";
            buf = buf.Trim();
            if (buf.Length < 1) return false;
            string k, v;
            int idx;
            idx = buf.IndexOf("=");
            // Rejects lines without "=" and lines where "=" is the first character, so every key
            // has a non-empty name.
            if (idx < 1) return false;
            k = buf.Substring(0, idx);
            // Splits at the first "=", so in "a=b=c" the name is "a" and the value is "b=c".
            v = buf.Substring(idx + 1);

            k = k.Trim();
            v = v.Trim();
            // A value starting with "[S]" is decoded and flagged, so that saving it writes it out
            // encoded again. For example, "k=[S]292836" gives Name "k", Value "A" and ifEncrypt
            // true.
            if ((v.Length >= 3))
            {
                if (v.Substring(0, 3).Equals("[S]"))
                {
                    ifEncrypt = true;
                    v = DecryptValue(v.Substring(3));
                }
            }
            Name = k;
            Value = v.Trim();
            return true;

        }
        public string EncryptValue(string str)
        {
            int Num, temp, index;
            char tt;
            string TargetStr = "";
            string punk, TargetStr2 = "";
            processConst();
            index = 0;
            for (; index < str.Length; index++) //字符串转换得到数值
            {
                tt = str[index];
                Num = tt;
                // Each character becomes its UTF-16 code as exactly six decimal digits. This
                // always fits, because a char code is at most 65535. For example, 'A' (65) becomes
                // "000065".
                punk = "000000" + Num.ToString();
                TargetStr += punk.Substring(punk.Length - 6, 6);
            }
            //需要加密的值

            index = 0;
            for (; index < TargetStr.Length; index++) //进行加密
            {
                tt = TargetStr[index];
                Num = Int32.Parse(tt.ToString());
                temp = index % 7;
                // Each digit is shifted by the constant digit at position index % 7, modulo 10.
                // With the digits 2,9,2,8,7,1, "000065" becomes "292836"; for instance 6+7=13
                // gives 3.
                Num = (Num + Int32.Parse(strCon[temp].ToString())) % 10;
                TargetStr2 += Num.ToString();
            }

            return TargetStr2;
        }
        public string DecryptValue(string str)
        {
            //解密
            string temp2;
            int index, temp, temp3, t1, t2;
            char tt;
            string TargetStr = "";
            string TargetStr2 = "";
            index = 0;
            processConst();
            try
            {
                index = 0;
                for (; index < str.Length; index++)
                {
                    temp3 = index % 7;
                    tt = str[index];
                    temp = Int32.Parse(tt.ToString());
                    t1 = Int32.Parse(strCon[temp3].ToString());
                    t2 = temp - t1;
                    // Undoes the shift by subtracting the constant digit and adding 10 when the
                    // result is negative. For example, 3-7 becomes 3+10-7=6.
                    if (t2 < 0) t2 = temp + 10 - Int32.Parse(strCon[temp3].ToString());
                    TargetStr += t2.ToString();
                }

                index = 0;

                while (index <= TargetStr.Length - 1)
                {
                    // Reads the digits back in groups of six and turns each group into one
                    // character. A length that is not a multiple of six makes Substring throw.
                    temp2 = TargetStr.Substring(index, 6);
                    index = index + 6;
                    tt = (char)(Int32.Parse(temp2));
                    TargetStr2 += tt.ToString();
                }


            }
            catch
            {
                // Any parse or length failure returns the input unchanged, so a "[S]" value that
                // is not in this digit form keeps its raw text as the value.
                return str;
            }

            return TargetStr2;
        }
        private void processConst()
        {
            // Copies the constant into strCon one character at a time. Both encode and decode call
            // this first, so they always use the same digits.
            for (int i = 0; i < encryptConst.Length; i++)
            {
                strCon[i] = encryptConst[i];
            }
        }


    }



}

/*
 * Parses an option string of comma-separated key or key=value entries into a case-insensitive map,
 * and writes the map back out in the same syntax. Initialize drives parsing by feeding the text
 * through a character queue: ReadKey consumes up to the next '=' or ',', and ReadValue consumes
 * the value. A value may be wrapped in one of the bracket pairs in ESCAPE_PAIR so it can hold
 * commas and equals signs. Every public member reads or writes the single _optionMap, keyed by
 * OptionKey, which compares upper-cased trimmed text but keeps the original spelling for output.
 * ToString reverses the process, using GetEscapeType to pick for each value a bracket pair that
 * does not occur in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace ORiN2.CAO.Provider.Utility
{
    /// <summary>
    /// オプション文字列を解釈するクラス
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class OptionStringParser
    {
        /// <summary>
        /// エスケープ文字の組み合わせ
        /// </summary>
        private static readonly Dictionary<char, char> ESCAPE_PAIR
            = new Dictionary<char, char>() { { '(', ')' }, 
                                             { '[', ']' }, 
                                             { '<', '>' }, 
                                             { '{', '}' }
                                           };

        #region public

        /// <summary>
        /// オプション文字列のパーサを初期化します。
        /// </summary>
        public OptionStringParser()
        {
            // An empty string leaves the queue empty, so the parser starts with no entries.
            this.Initialize(string.Empty);
        }

        /// <summary>
        /// オプション文字列のパーサを初期化します。
        /// </summary>
        /// <param name="optionString">解析対象のオプション文字列です。</param>
        public OptionStringParser(string optionString)
        {
            // A null option string is handled as an empty one, so the parser starts with no
            // entries.
            this.Initialize(optionString ?? string.Empty);
        }

        /// <summary>
        /// パーサの内容を取得または設定します。
        /// </summary>
        public string Contents
        {
            get
            {
                // Rebuilds the text from the current map on every read, so entries set through the
                // indexer appear and spacing is normalized, e.g. " a = (x,y) , B" yields the
                // entries a=(x,y) and B.
                return this.ToString();
            }

            set
            {
                // Reparses the whole text; on a parse error Initialize empties the map and
                // rethrows, so the previous entries are lost rather than kept.
                this.Initialize(value);
            }
        }

        /// <summary>
        /// 指定されたキーを保持しているかどうか調べます。
        /// </summary>
        /// <param name="key">検査対象のキーです。</param>
        /// <returns>キーを保持していると true、保持していない場合は false が返ります。</returns>
        public bool ContainsKey(string key)
        {
            // Keys match case-insensitively after trimming because OptionKey compares upper-cased
            // text; a null or blank key throws ArgumentException from the OptionKey constructor
            // instead of returning false.
            return _optionMap.ContainsKey(new OptionKey(key));
        }
        /// <summary>
        /// 指定されたキーを参照または設定します。
        /// </summary>
        /// <param name="key">検索対象のキーです。</param>
        /// <returns>キーに対応する値を返します。キーが存在しない場合は null を返します。</returns>
        public string this[string key]
        {
            // 取得
            get
            {
                return this.GetOption(key);
            }
            // 設定
            set
            {
                // Blank keys are rejected here as well as in OptionKey; the value itself may be
                // null or empty, and ToString then writes the key alone.
                if(string.IsNullOrEmpty((key ?? string.Empty).Trim()))
                {
                    throw new ArgumentException();
                }

                // Assigning to an existing key replaces only the value; the Dictionary keeps its
                // stored OptionKey, so the first spelling (e.g. "Port" before "PORT") remains the
                // DisplayName.
                _optionMap[new OptionKey(key)] = value;
            }
        }
        /// <summary>
        /// キーのリストを取得します。
        /// </summary>
        public string[] Keys
        {
            get
            {
                // Builds a new array on each call, listing DisplayName spellings rather than the
                // upper-cased comparison keys, in the Dictionary's enumeration order.
                List<string> keyList = new List<string>();

                foreach (OptionKey key in _optionMap.Keys)
                {
                    keyList.Add(key.DisplayName);
                }

                return keyList.ToArray();
            }
        }

        #endregion

        #region private members

        /// <summary>
        /// パーサの初期化処理を行います。
        /// </summary>
        /// <param name="optionString">解析対象のオプション文字列です。</param>
        private void Initialize(string optionString)
        {
            try
            {
                // Clearing first means a successful parse fully replaces earlier entries instead
                // of merging with them.
                _optionMap.Clear();

                Queue<char> charQueue = new Queue<char>(optionString);

                // Each pass consumes one entry: ReadKey stops after '=' or ',', and ReadValue,
                // called only after '=', consumes through the next separator, so the next pass
                // starts at the following key.
                while (charQueue.Count > 0)
                {
                    KeyInfo key = this.ReadKey(charQueue);
                    string val = key.HasValue ? this.ReadValue(charQueue) : string.Empty;

                    // Duplicate keys, compared case-insensitively, keep the last value, e.g.
                    // "a=1,A=2" stores 2 under "a"; an empty key, as in "a,,b", makes OptionKey
                    // throw.
                    _optionMap[new OptionKey(key.Key)] = val;
                }
            }
            catch
            {
                // Emptying the map on failure leaves no partial entries behind; the exception then
                // reaches the caller unchanged.
                _optionMap.Clear();

                throw;
            }
        }

        /// <summary>
        /// キューの先頭にある空白を除去します。
        /// </summary>
        /// <param name="queue">空白を除去するキューです。</param>
        private void RemoveLeftWhitespace(Queue<char> queue)
        {
            while (queue.Count > 0)
            {
                // Only the space character is skipped; tabs and other whitespace stay in the queue
                // and are read as text.
                if (queue.Peek() != ' ')
                {
                    break;
                }

                queue.Dequeue();
            }
        }

        /// <summary>
        /// キューからキー部分の文字列を取得します。
        /// </summary>
        /// <param name="queue">キーの文字列を取得するキューです。</param>
        /// <returns>取得したキー部分の文字列が返ります。</returns>
        private KeyInfo ReadKey(Queue<char> queue)
        {
            // Brackets have no meaning in a key: characters are collected verbatim until '=' (a
            // value follows) or ',' (a bare key), with trailing spaces trimmed on return.
            RemoveLeftWhitespace(queue);

            StringBuilder buf = new StringBuilder();   // 作業バッファ

            while (queue.Count > 0)
            {
                char ch = queue.Dequeue();

                // イコールのケース
                if (ch == '=')
                {
                    KeyInfo keyInfo = new KeyInfo();
                    keyInfo.Key = buf.ToString().TrimEnd(new char[] { ' ' });
                    keyInfo.HasValue = true;

                    return keyInfo;
                }
                // カンマ
                else if (ch == ',')
                {
                    KeyInfo keyInfo = new KeyInfo();
                    keyInfo.Key = buf.ToString().TrimEnd(new char[] { ' ' });
                    keyInfo.HasValue = false;

                    return keyInfo;
                }
                else
                {
                    buf.Append(ch);
                }
            }

            // Reaching the end of the text without a separator gives a bare key, e.g. the last
            // entry of "a=1,flag", whose value Initialize sets to empty.
            KeyInfo keyInfo2 = new KeyInfo();
            keyInfo2.Key = buf.ToString().TrimEnd(new char[] { ' ' });
            keyInfo2.HasValue = false;

            return keyInfo2;
        }

        /// <summary>
        /// キューから値部分の文字列を取得します。
        /// </summary>
        /// <param name="queue">値の文字列を取得するキューです。</param>
        /// <returns>取得した値部分の文字列が返ります。</returns>
        private string ReadValue(Queue<char> queue)
        {
            // The first non-space character decides the form: an opening bracket from ESCAPE_PAIR
            // makes the value run to its matching close and come back without the outer pair;
            // otherwise it runs to the next ',' and a '=' is rejected.
            RemoveLeftWhitespace(queue);

            if (queue.Count == 0)
            {
                // Covers "key=" at the end of the text, which stores an empty value.
                return string.Empty;
            }

            // エスケープ文字
            char escapeCh = '\0';
            // 閉じエスケープ文字
            char endEscapeCh = '\0';

            // 開きエスケープ文字
            if (ESCAPE_PAIR.ContainsKey(queue.Peek()))
            {
                // Only the pair chosen by the first character is tracked, and other bracket kinds
                // inside the value are ordinary text; when no bracket opens the value, both stay
                // '\0'.
                escapeCh = queue.Peek();
                endEscapeCh = ESCAPE_PAIR[escapeCh];
            }

            // エスケープ状態を示す変数
            int escapeStatusCount = 0;
            StringBuilder buf = new StringBuilder(); // 作業バッファ

            while (queue.Count > 0)
            {
                char ch = queue.Dequeue();

                // 開きエスケープ文字発見
                if (ch == escapeCh)
                {
                    buf.Append(ch);
                    // Nested occurrences of the same opening bracket raise the depth, so "(a(b)c)"
                    // ends only at the last ')' and yields "a(b)c".
                    escapeStatusCount++;
                }
                // 閉じエスケープ文字発見
                else if (ch == endEscapeCh)
                {
                    buf.Append(ch);
                    escapeStatusCount--;

                    // エスケープ終了
                    if (escapeStatusCount == 0)
                    {
                        // Depth back at zero means the outer bracket closed; after optional spaces
                        // only the end of the text or a ',' may follow, so "(a)b" is rejected.
                        this.RemoveLeftWhitespace(queue);

                        ch = '\0';
                        // キューに文字があるなら、その文字を確認する。
                        if (queue.Count > 0)
                        {
                            ch = queue.Dequeue();
                        }

                        switch (ch)
                        {
                            case '\0':
                            case ',':
                                {
                                    // Strips the outer pair but keeps inner spacing, e.g. buffer
                                    // "( x )" of length 5 gives Substring(1, 3) = " x "; a
                                    // following ',' has already been consumed.
                                    return buf.ToString().Substring(1, buf.Length - 2);
                                }
                            default:
                                throw new ArgumentException(
                                    "There is no ending-bracket corresponding to the opening-bracket.");
                        }
                    }
                }
                // 区切り文字発見
                else if (ch == ',' && escapeStatusCount == 0)
                {
                    // In an unbracketed value a ',' ends the entry; inside brackets the depth is
                    // above zero, so the comma falls through and is kept.
                    break;
                }
                // 値が不正
                else if (ch == '=' && escapeStatusCount == 0)
                {
                    // A second '=' outside brackets, as in "a=b=c", is an error; bracketing the
                    // value, "a=(b=c)", keeps it as text.
                    throw new ArgumentException("A redundant value is appointed.");
                }
                else
                {
                    buf.Append(ch);
                }
            }

            // Reaching here with depth above zero means the text ended before the matching close,
            // e.g. "a=(b".
            if (escapeStatusCount > 0)
            {
                throw new ArgumentException(
                                    "There is no ending-bracket corresponding to the opening-bracket.");
            }

            this.RemoveLeftWhitespace(queue);

            // Trailing spaces are trimmed, so "a= x y ,b" gives "a" the value "x y".
            return buf.ToString().TrimEnd(new char[] { ' ' });
        }

        /// <summary>
        /// キーの構造体を表すクラス
        /// </summary>
        class KeyInfo
        {
            /// <summary>
            /// キーを取得または設定します。
            /// </summary>
            public string Key { get; set; }

            /// <summary>
            /// 値を持っているか否かを判定するフラグです。
            /// </summary>
            public bool HasValue { get; set; }
        }

        /// <summary>
        /// オプションキーを表すクラス
        /// </summary>
        class OptionKey
        {
            /// <summary>
            /// 指定された文字列を使用して OptionKey を初期化する
            /// </summary>
            /// <param name="key">オプション文字列で使用されるキーの文字列</param>
            public OptionKey(string key)
            {
                if (key == null)
                {
                    throw new ArgumentException();
                }

                // Null and blank keys are both rejected, so every stored key has non-empty text.
                var trimmedKey = key.Trim();

                if (string.IsNullOrEmpty(trimmedKey))
                {
                    throw new ArgumentException();
                }

                // Key is the upper-cased form (ToUpper here uses the current culture) and drives
                // Equals and GetHashCode, so "port" and "PORT" collide; DisplayName keeps the
                // trimmed original for Keys and ToString.
                this.Key = trimmedKey.ToUpper();
                this.DisplayName = trimmedKey;
            }

            /// <summary>
            /// 比較用の文字列を取得または設定します。
            /// </summary>
            public string Key { get; private set; }

            /// <summary>
            /// 表示用の文字列を取得または設定します。
            /// </summary>
            public string DisplayName { get; private set; }

            /// <summary>
            /// ハッシュ値を取得します。
            /// </summary>
            /// <returns>このインスタンスのハッシュ コード。</returns>
            public override int GetHashCode()
            {
                return this.Key.GetHashCode();
            }

            /// <summary>
            /// 指定されたオブジェクトが、現在のオブジェクトと等しいかどうかを判定します。
            /// </summary>
            public override bool Equals(object obj)
            {
                // Equality and hashing both use Key only, which keeps them consistent for
                // Dictionary lookups.
                return obj is OptionKey && this.Key == ((OptionKey)obj).Key;
            }
        }

        /// <summary>
        /// オプション文字列中の文字列のエスケープ方法の種類を表現する列挙を表すクラス
        /// </summary>
        enum EscapeType
        {
            /// <summary>
            /// GetEscapeType returns these members and ToString maps each to its bracket
            /// characters; None means the value is written without brackets.
            /// </summary>
            None = 0,
            Parentheses,
            Brackets,
            Braces,
            AngleBrackets
        }

        /// <summary>
        /// オプションキーとオプション値のペアのマップ
        /// </summary>
        private Dictionary<OptionKey, string> _optionMap = new Dictionary<OptionKey, string>();

        /// <summary>
        /// 指定されたオプションキーの値を取得します。
        /// </summary>
        /// <param name="key">検査対象のオプションキーです。</param>
        /// <returns>オプションキーの値を返します。オプションキーが存在しない場合は null を返します。</returns>
        public string GetOption(string key)
        {
            // Checking first turns a missing key into null; a null or blank key still throws
            // ArgumentException, because ContainsKey builds an OptionKey.
            if (!this.ContainsKey(key))
            {
                return null;
            }

            return _optionMap[new OptionKey(key)];
        }

        /// <summary>
        /// 指定されたオプションキーを削除します。
        /// </summary>
        /// <param name="key">削除対象のオプションキーです。</param>
        public void Remove(string key)
        {
            // An absent key is ignored, since Dictionary.Remove just returns false; a blank key
            // throws from OptionKey.
            _optionMap.Remove(new OptionKey(key));
        }

        /// <summary>
        /// 文字列の記述方式を判定します。
        /// </summary>
        /// <param name="val">文字列です。</param>
        /// <returns>文字列を括るべき括弧の種類が返ります。括弧で括る必要がない場合は None を返します。</returns>
        private EscapeType GetEscapeType(string val)
        {
            // Brackets are needed when the value holds ',', '=' or any opening bracket, and the
            // chosen pair must not appear in the value at all, because ReadValue would count its
            // characters toward the nesting depth.
            string trimmedValue = (val ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(trimmedValue))
            {
                return EscapeType.None;
            }

            bool isNeedEscape = false;

            List<char> escapeBracketList = new List<char>(new char[] { '(', '[', '<', '{' });

            // 括弧文字があるかどうか調べます
            foreach (char ch in trimmedValue)
            {
                if (escapeBracketList.IndexOf(ch) >= 0)
                {
                    // Removing the opening bracket rules out that pair and records the need for
                    // brackets, since a value starting with it would otherwise be read back as
                    // bracketed.
                    escapeBracketList.Remove(ch);
                    isNeedEscape = true;
                }
                else if (ch == ',' || ch == '=')
                {
                    isNeedEscape = true;
                }
                // 閉じ括弧を含む括弧は使用できない
                else if (ESCAPE_PAIR.ContainsValue(ch))
                {
                    // A closing bracket rules out its pair too; e.g. "a(b)" loses '(' and is
                    // written as "[a(b)]", which ReadValue turns back into "a(b)".
                    escapeBracketList.Remove(ESCAPE_PAIR.First(pair => pair.Value == ch).Key);
                }
            }

            // エスケープが不要な場合、または使用できる括弧が残っていない場合は、括弧で括らない
            if (!isNeedEscape || escapeBracketList.Count == 0)
            {
                return EscapeType.None;
            }

            // The first remaining candidate wins, in the list order ( [ < {.
            switch (escapeBracketList[0])
            {
                case '(':
                    return EscapeType.Parentheses;
                case '[':
                    return EscapeType.Brackets;
                case '<':
                    return EscapeType.AngleBrackets;
                case '{':
                    return EscapeType.Braces;
            }

            return EscapeType.None;
        }

        /// <summary>
        /// 現在のオプションの文字列表現を返します。
        /// </summary>
        /// <returns>オプションの文字列です。</returns>
        public override string ToString()
        {
            List<string> textList = new List<string>();
            foreach (KeyValuePair<OptionKey, string> kv in _optionMap)
            {
                // Null, empty or blank values are written as the bare key, so "key=" and "key"
                // both come out as "key".
                if (string.IsNullOrEmpty((kv.Value ?? string.Empty).Trim()))
                {
                    textList.Add(kv.Key.DisplayName);
                }
                else
                {
                    EscapeType escapeType = GetEscapeType(kv.Value);
                    string beginEscape = string.Empty;
                    string endEscape = string.Empty;
                    switch (escapeType)
                    {
                        case EscapeType.Parentheses:
                            beginEscape = "(";
                            endEscape = ")";
                            break;
                        case EscapeType.Brackets:
                            beginEscape = "[";
                            endEscape = "]";
                            break;
                        case EscapeType.AngleBrackets:
                            beginEscape = "<";
                            endEscape = ">";
                            break;
                        case EscapeType.Braces:
                            beginEscape = "{";
                            endEscape = "}";
                            break;
                    }
                    // The value is trimmed on output, so leading or trailing spaces, even those
                    // inside a bracketed value, do not survive a round trip through Contents.
                    textList.Add(string.Format("{0}={1}{2}{3}", kv.Key.DisplayName, beginEscape, kv.Value.Trim(), endEscape));
                }
            }

            // Entries are joined with ',' in the Dictionary's enumeration order, the separator
            // that ReadKey and ReadValue expect.
            return string.Join(",", textList.ToArray());
        }

        #endregion


    }
}

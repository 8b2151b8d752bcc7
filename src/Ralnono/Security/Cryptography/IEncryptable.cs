namespace Ralnono.Security.Cryptography
{
    /// <summary>外部ファイルを暗号化する要求を宣言します。</summary>
    public interface IEncryptable
    {
        /// <summary>文字列を暗号化して文字列で返します。</summary>
        /// <param name="data">暗号化する文字列。</param>
        /// <param name="key">暗号化キーの文字列。</param>
        /// <param name="isParallel">パフォーマンスをより向上するには、並列処理し文字列を取得するにはTrueにします。
        /// 並列処理しない場合は、False。</param>
        /// <returns>暗号化された文字列。</returns>
        string Encode(string data, string key, bool isParallel = false);
            /// <summary>バイト配列を文字列キーで暗号化して返します。</summary>
            /// <param name="data">暗号化するバイト配列。</param>
            /// <param name="key">暗号化キーの文字列。</param>
            /// <param name="isParallel">パフォーマンスをより向上するには、並列処理し文字列を取得するにはTrueにします。
            /// 並列処理しない場合は、False。</param>
            /// <returns>暗号化されたバイト配列。</returns>
            byte[] Encode(byte[] data, string key, bool isParallel = false);
            /// <summary>バイト配列をバイト配列キーで暗号化して返します。</summary>
            /// <param name="data">暗号化するバイト配列。</param>
            /// <param name="key">暗号化キーのバイト配列。</param>
            /// <param name="isParallel">パフォーマンスをより向上するには、並列処理し文字列を取得するにはTrueにします。
            /// 並列処理しない場合は、False。</param>
            /// <returns>暗号化されたバイト配列。</returns>
            byte[] Encode(byte[] data, byte[] key, bool isParallel = false);
            /// <summary>バイト配列を数値キーで暗号化して返します。</summary>
            /// <param name="data">暗号化するバイト配列。</param>
            /// <param name="keys">暗号化キーの数値配列。</param>
            /// <param name="isParallel">パフォーマンスをより向上するには、並列処理し文字列を取得するにはTrueにします。
            /// 並列処理しない場合は、False。</param>
            /// <returns>暗号化されたバイト配列。</returns>
            byte[] Encode(byte[] data, uint[] keys, bool isParallel = false);
    }
}

using System;
using System.Security.Cryptography;

namespace Mimerex.ImportAD.ImportPortraitsFiles
{
    /// <summary>
    /// A person's portrait and the hash that tells whether it changed.
    /// </summary>
    class Person
    {
        public byte[] Portrait { get; set; }

        /// <summary>
        /// Hash of the portrait's bytes as hex text, null without a portrait.
        /// </summary>
        public string Hash { get { return Portrait == null ? null : Convert.ToHexString(SHA256.HashData(Portrait)); } }
    }
}

namespace Mimerex.ImportAD
{
  using System;
  using System.Security.Cryptography;

  /// <summary>
  /// A person's portrait and its hash, by which a changed portrait is told from an unchanged one.
  /// </summary>
  public class Person
  {
    public byte[] Portrait { get; set; }

    public string Hash => Portrait == null ? null : Convert.ToHexString(SHA256.HashData(Portrait));
  }
}

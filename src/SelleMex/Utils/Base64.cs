/*
 * Thin wrappers over Convert; Decode throws FormatException on malformed Base64 text.
 */
using System;

namespace SelleMex.Utils {
public class Base64 {
	public static byte[] Decode(string text) {
		return Convert.FromBase64String(text);
	}

	public static string Encode(byte[] buffer) {
		return Convert.ToBase64String(buffer);
	}

}
}

/*
 * Writes an inline array, one stored inside the structure itself, as XML text. Numeric item types
 * become one text per item, and any other type becomes two-digit hex bytes; both lists go out
 * through xml.RawArray. ValueText turns one little-endian value into its text.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace NodeRunner.Data.Native.Resources;

public static partial class MetaXml {
	private sealed partial class Writer {
		/// <summary>
		/// Tableau rangé dans la structure même, sur toute sa capacité : des valeurs numériques, à défaut
		/// des octets en hexadécimal, comme le relit <c>Builder.WriteInlineArray</c>.
		/// </summary>
		private void WriteInlineArray(XmlText xml, string name, Entry entry, Entry items, ReadOnlySpan<byte> span) {
			// The capacity is the low 16 bits of RefKey; for example, RefKey 0x00030010 gives 16.
			var capacity = (int) entry.RefKey & 0xFFFF;
			var results = new List<string>();
			switch (items.Type) {
				case SignedByte or UnsignedByte or SignedShort or UnsignedShort or SignedInt or UnsignedInt or Float: {
					var size = ValueSize(items.Type);
					// Stops at the capacity or when the next item would run past the span; with
					// 4-byte floats, a 10-byte span and capacity 16 it yields two items, since
					// (2+1)*4 = 12 > 10.
					for (var i = 0; i < capacity && (i + 1) * size <= span.Length; i++) {
						// The slice starts at the item, and ValueText reads only its first bytes.
						results.Add(ValueText(items.Type, span[(i * size)..]));
					}
					xml.RawArray(name, results, 10);
					break;
				}
				// Hash and Boolean items also land here, written byte by byte, so the capacity
				// counts bytes rather than items.
				default:
					for (var i = 0; i < capacity && i < span.Length; i++) {
						results.Add(span[i].ToString("X2", CultureInfo.InvariantCulture));
					}
					xml.RawArray(name, results, 32);
					break;
			}
		}

		/// <summary>
		/// Texte d'une valeur simple, sous la forme que <c>Builder.WriteValue</c> relit.
		/// </summary>
		private static string ValueText(byte type, ReadOnlySpan<byte> span) => type switch {
			Boolean => span[0] != 0 ? "true" : "false",
			SignedByte => ((sbyte) span[0]).ToString(CultureInfo.InvariantCulture),
			UnsignedByte => span[0].ToString(CultureInfo.InvariantCulture),
			SignedShort => BinaryPrimitives.ReadInt16LittleEndian(span).ToString(CultureInfo.InvariantCulture),
			UnsignedShort => BinaryPrimitives.ReadUInt16LittleEndian(span).ToString(CultureInfo.InvariantCulture),
			SignedInt => BinaryPrimitives.ReadInt32LittleEndian(span).ToString(CultureInfo.InvariantCulture),
			UnsignedInt => BinaryPrimitives.ReadUInt32LittleEndian(span).ToString(CultureInfo.InvariantCulture),
			Float => XmlText.Number(BinaryPrimitives.ReadSingleLittleEndian(span)),
			Hash => $"0x{BinaryPrimitives.ReadUInt32LittleEndian(span):X8}",
			_ => throw new InvalidDataException($"type de tableau 0x{type:X2} non pris en charge")
		};
	}
}

using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;
using NodeRunner.Data.Hashing;

namespace NodeRunner.Data.Native.Resources;

/// <summary>
/// Passerelle XML des fichiers « meta ».
/// </summary>
/// <remarks>
/// <para>
/// Un <c>.meta</c>, un <c>.pso.meta</c> et le XML associé partagent la même forme : la racine décrit un
/// bloc ouvert par les noms de structure et de champ du jeu, éventuellement interrompu par les données
/// hors bloc que les structures désignent.
/// </para>
/// <para>
/// Le schéma n'est écrit nulle part dans la table de structures d'un <c>.meta</c> : un champ de type 96
/// accepte n'importe quel enum et les chaînes sont recopiées telles quelles. Bâtir un fichier exige donc
/// un modèle du schéma — celui du jeu d'installation, <c>MetaSchema</c> — qui désigne
/// l'enum d'un champ, l'élément d'un tableau inline et la structure d'un pointeur. Les nombres, les noms
/// et les valeurs d'enum s'écrivent de manière fixe, sans virgule ni remplissage : les mêmes octets
/// reviennent pour le même fichier.
/// </para>
/// </remarks>
public static partial class MetaXml {
	private const byte Boolean = 0x01;
	private const byte Structure = 0x05;
	private const byte StructurePointer = 0x07;
	private const byte SignedByte = 0x10;
	private const byte UnsignedByte = 0x11;
	private const byte SignedShort = 0x12;
	private const byte UnsignedShort = 0x13;
	private const byte SignedInt = 0x14;
	private const byte UnsignedInt = 0x15;
	private const byte Float = 0x21;
	private const byte FloatXyz = 0x33;
	private const byte FloatXyzw = 0x34;
	private const byte ArrayOfChars = 0x40;
	private const byte CharPointer = 0x44;
	private const byte Hash = 0x4A;
	private const byte ArrayOfBytes = 0x50;
	private const byte Array = 0x52;
	private const byte DataBlockPointer = 0x59;
	private const byte ByteEnum = 0x60;
	private const byte IntEnum = 0x62;
	private const byte IntFlags1 = 0x63;
	private const byte ShortFlags = 0x64;
	private const byte IntFlags2 = 0x65;
	private const uint ArrayInfo = 0x100;
	/// <summary>
	/// These keys equal the type codes SignedByte, StructurePointer and UnsignedByte. Reserve
	/// therefore puts strings in the same open blocks as signed-byte arrays, and data-block bytes
	/// in those of unsigned-byte arrays.
	/// </summary>
	private const uint StringBlock = 0x10;
	private const uint PointerBlock = 0x07;
	private const uint ByteBlock = 0x11;

	/// <summary>
	/// Élément de la table de structures.
	/// </summary>
	private readonly record struct Entry(uint Name, int Offset, byte Type, short RefIndex, uint RefKey);

	/// <summary>
	/// Fabrique le document décrit par <paramref name="root"/>, présenté selon <paramref name="schema"/>.
	/// </summary>
	public static MetaDocument Build(XElement root, MetaSchema schema) {
		var builder = new Builder(schema);
		var hash = Resolve(root.Name.LocalName, key => schema.Structure(key) is not null);
		var info = builder.Require(hash, root.Name.LocalName);
		// The first Reserve of a build creates block 0, so the root always sits at block 0, offset
		// 0.
		var (block, offset) = builder.Reserve(hash, info.Size);
		builder.WriteStructure(root, info, block, offset);
		return builder.Finish(block);
	}

	/// <summary>
	/// Hache d'un nom de structure, de champ ou d'enum.
	/// </summary>
	public static uint NameHash(string name) =>
		IsHashName(name, out var hash) ? hash : Joaat.Hash(name);

	/// <summary>
	/// Accepte la forme brute telle que ResTool la met dans les .meta : <c>hash_87D51D3E</c>.
	/// </summary>
	private static bool IsHashName(string name, out uint hash) {
		// Without the prefix the span is empty and TryParse fails, so the name is not taken as
		// raw.
		var digits = name.StartsWith("hash_", StringComparison.OrdinalIgnoreCase) ? name.AsSpan(5) : default;
		return uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hash);
	}

	/// <summary>
	/// Nom d'un hachage inscrit brut ou sous sa forme nommée.
	/// </summary>
	/// <remarks>
	/// Le nom est haché d'abord par JOAAT, puis tel quel, sans repliement de casse ; le premier hachage que
	/// <paramref name="known"/> reconnaît l'emporte, à défaut celui de JOAAT.
	/// </remarks>
	internal static uint Resolve(string name, Func<uint, bool> known) {
		if (IsHashName(name, out var hash)) {
			return hash;
		}
		var hashed = Joaat.Hash(name);
		if (known(hashed)) {
			return hashed;
		}
		var literal = LiteralHash(name);
		return known(literal) ? literal : hashed;
	}

	/// <summary>
	/// Somme des caractères, sans le repliement en minuscules de JOAAT.
	/// </summary>
	internal static uint LiteralHash(string text) {
		uint hash = 0;
		foreach (var c in text) {
			// The cast keeps only the low 8 bits of each character.
			hash += (byte) c;
			hash += hash << 10;
			hash ^= hash >> 6;
		}
		hash += hash << 3;
		hash ^= hash >> 11;
		hash += hash << 15;
		return hash;
	}

	/// <summary>
	/// Valeur d'un nombre ou d'un identifiant, par son nom ou sous la forme <c>0xF09B3B46</c>.
	/// </summary>
	public static uint HashValue(string text) {
		// Empty or blank text gives 0, matching the empty text the writer prints for hash 0. A 0x
		// prefix followed by invalid digits falls back to hashing the whole text.
		text = text.Trim();
		if (text.Length == 0) {
			return 0;
		}
		return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
			&& uint.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex)
				? hex
				: NameHash(text);
	}

	/// <summary>
	/// Octets d'un élément inscrit dans un bloc.
	/// </summary>
	private static int ValueSize(byte type) => type switch {
		Boolean or SignedByte or UnsignedByte => 1,
		SignedShort or UnsignedShort => 2,
		SignedInt or UnsignedInt or Float or Hash => 4,
		FloatXyz => 16,
		_ => throw new InvalidDataException($"type de tableau 0x{type:X2} non pris en charge")
	};

	/// <summary>
	/// Valeur d'un élément, en valeur d'attribut <c>value</c> ou en texte.
	/// </summary>
	internal static string Value(XElement element) => element.Attribute("value")?.Value ?? element.Value;

	internal static IEnumerable<string> Tokens(string text, params char[] more) =>
		text.Split([' ', '\t', '\r', '\n', ',', ..more], StringSplitOptions.RemoveEmptyEntries);

	/// <summary>
	/// Composantes d'un vecteur, en attributs <c>x|y|z|w</c> ou en texte.
	/// </summary>
	internal static float[] Vector(XElement element, int count, float missing) {
		var names = new[] { "x", "y", "z", "w" };
		var values = new float[count];
		System.Array.Fill(values, 0);
		// The attribute form wins whenever x is present. Missing components are 0, except w, which
		// takes missing.
		if (element.Attribute("x") is not null) {
			for (var i = 0; i < count; i++) {
				values[i] = element.Attribute(names[i]) is { } a
					? ParseFloat(a.Value)
					: i == 3 ? missing : 0;
			}
			return values;
		}
		var parts = Tokens(element.Value).ToList();
		for (var i = 0; i < count; i++) {
			values[i] = i < parts.Count ? ParseFloat(parts[i]) : i == 3 ? missing : 0;
		}
		return values;
	}

	internal static bool ParseBoolean(string text) {
		text = text.Trim();
		if (bool.TryParse(text, out var result)) {
			return result;
		}
		// Besides true and false in any case, any whole number is accepted, with nonzero meaning
		// true.
		return !TryParseInteger(text, out var number) ? throw new FormatException($"« {text} » n'est pas vrai / faux") : number != 0;
	}

	internal static long ParseInteger(string text) =>
		TryParseInteger(text, out var value) ? value : throw new FormatException($"« {text.Trim()} » n'est pas un nombre entier");

	internal static bool TryParseInteger(string text, out long value) {
		text = text.Trim();
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
			return long.TryParse(text.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
		}
		if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
			return true;
		}
		// Whole reals such as "3.0" or "1e3" are accepted. NaN fails the comparison, so the parse
		// fails.
		if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var real) && real == Math.Floor(real)) {
			value = (long) real;
			return true;
		}
		return false;
	}

	internal static float ParseFloat(string text) =>
		float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
			? value
			: throw new FormatException($"« {text.Trim()} » n'est pas un nombre");

	/// <summary>
	/// Produit le XML décrit par <paramref name="document"/>.
	/// </summary>
	/// <remarks>
	/// <paramref name="names"/> et <paramref name="values"/> traduisent les hachages et les constantes d'enum selon la
	/// génération du schéma. Sans traduction, un hachage demeure accepté à la reconstruction, où il
	/// redonne le même fichier.
	/// </remarks>
	public static string Write(MetaDocument document, Func<uint, string?> names, Func<uint, string?> values) {
		var writer = new Writer(document, names, values);
		var xml = new XmlText();
		var root = document.RootBlock;
		if (root < 0 || root >= document.Blocks.Count) {
			throw new InvalidDataException("bloc principal introuvable");
		}
		var structure = document.Blocks[root].Structure;
		var name = writer.Name(structure);
		// The name attribute is written only for a non-empty document name.
		xml.Open(name, document.Name is { Length: > 0 } named ? $"name=\"{XmlText.Escape(named)}\"" : null);
		writer.WriteFields(xml, structure, root, 0);
		xml.Close(name);
		return xml.ToString();
	}

	/// <summary>
	/// Bloc en cours de remplissage.
	/// </summary>
	private sealed class BlockData(uint structure) {
		public byte[] Data = new byte[64];
		public int Length;
		public uint Structure { get; } = structure;
	}

	/// <summary>
	/// Fabrique d'un document d'après un schéma.
	/// </summary>
	private sealed class Builder(MetaSchema schema) {
		private const int BlockBytes = 16384;
		private readonly MetaSchema schema = schema;
		private readonly List<BlockData> _blocks = [];
		private readonly Dictionary<uint, int> _open = [];
		private readonly List<uint> _structures = [];
		private readonly List<uint> _enums = [];
		private readonly Dictionary<uint, Entry[]> _entries = [];

		public MetaDocument.StructureInfo Require(uint hash, string name) =>
			schema.Structure(hash) ?? throw new InvalidDataException($"structure {name} inconnue (absente des fichiers du jeu)");

		/// <summary>
		/// Place des octets dans le dernier bloc de la structure, d'un bloc neuf passé 16 Kio.
		/// </summary>
		public (int Block, int Offset) Reserve(uint structure, int length) {
			// A new block opens when the structure has none yet, or when a non-empty block would
			// pass 16384 bytes. An empty block takes any length, so a 20000-byte array still lands
			// whole in one block. Example: 16000 bytes used plus 400 requested gives 16400, so a
			// new block opens.
			if (!_open.TryGetValue(structure, out var block) || _blocks[block].Length > 0 && _blocks[block].Length + length > BlockBytes) {
				block = _blocks.Count;
				_blocks.Add(new BlockData(structure));
				_open[structure] = block;
			}
			var data = _blocks[block];
			var offset = data.Length;
			if (offset + length > data.Data.Length) {
				// The buffer grows by doubling, or straight to the need if that is larger, and the
				// added bytes are zero, so any field absent from the XML stays zero. Example: with
				// 64 bytes and a need of 100, it grows to 128.
				System.Array.Resize(ref data.Data, Math.Max(data.Data.Length * 2, offset + length));
			}
			data.Length += length;
			return (block, offset);
		}

		private Span<byte> At(int block, int offset, int length) => _blocks[block].Data.AsSpan(offset, length);

		private Entry[] Entries(MetaDocument.StructureInfo info) {
			if (_entries.TryGetValue(info.NameHash, out var cached)) {
				return cached;
			}
			// Each entry is 16 bytes: the name hash, the offset, the type at byte 8, RefIndex at
			// byte 10 and RefKey at byte 12. Byte 9 is not read.
			var entries = new Entry[info.Entries.Length / 16];
			for (var i = 0; i < entries.Length; i++) {
				var span = info.Entries.AsSpan(i * 16);
				entries[i] = new Entry(
					BinaryPrimitives.ReadUInt32LittleEndian(span),
					BinaryPrimitives.ReadInt32LittleEndian(span[4..]),
					span[8],
					BinaryPrimitives.ReadInt16LittleEndian(span[10..]),
					BinaryPrimitives.ReadUInt32LittleEndian(span[12..])
				);
			}
			_entries[info.NameHash] = entries;
			if (!_structures.Contains(info.NameHash)) {
				_structures.Add(info.NameHash);
			}
			foreach (var entry in entries) {
				// Every enum that a used structure refers to is recorded here, so that Finish can
				// copy it into the document.
				if ((entry.Type is ByteEnum or IntEnum or IntFlags1 or ShortFlags or IntFlags2) && !_enums.Contains(entry.RefKey)) {
					_enums.Add(entry.RefKey);
				}
			}
			return entries;
		}

		/// <summary>
		/// Écrit les champs de <paramref name="element"/> dans la structure rangée à l'adresse indiquée.
		/// </summary>
		public void WriteStructure(XElement element, MetaDocument.StructureInfo info, int block, int offset) {
			var entries = Entries(info);
			var fields = new Dictionary<uint, XElement>();
			foreach (var child in element.Elements()) {
				// Children are matched by name against this structure's entries. TryAdd keeps the
				// first of several same-named children and ignores the rest.
				fields.TryAdd(Resolve(child.Name.LocalName, key => entries.Any(e => e.Name == key)), child);
			}
			for (var i = 0; i < entries.Length; i++) {
				var entry = entries[i];
				// ArrayInfo entries describe array items, not fields, and take no XML element.
				if (entry.Name == ArrayInfo || !fields.TryGetValue(entry.Name, out var field)) {
					continue;
				}
				var at = offset + entry.Offset;
				try {
					WriteField(field, entry, ItemsEntry(entries, i), block, at);
				} catch (FormatException ex) {
					// Only parse failures are rewrapped with the field name; other exceptions pass
					// through unchanged.
					throw new InvalidDataException($"<{field.Name.LocalName}> : {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Élément sans référence derrière un tableau : les descripteurs courants référencent par numéro,
		/// mais un schéma ancien l'omettait en laissant simplement le descripteur devant l'élément.
		/// </summary>
		private static Entry ItemsEntry(Entry[] entries, int index) {
			var entry = entries[index];
			// Without a valid RefIndex the preceding entry is taken. The first entry gets a
			// default Entry of type 0, which ValueSize rejects if it reaches a value array.
			return entry.RefIndex >= 0 && entry.RefIndex < entries.Length && entries[entry.RefIndex].Name == ArrayInfo
				? entries[entry.RefIndex]
				: index > 0 ? entries[index - 1] : default;
		}

		private void WriteField(XElement field, Entry entry, Entry items, int block, int at) {
			switch (entry.Type) {
				case Boolean: {
					var span = At(block, at, 1);
					span[0] = ParseBoolean(Value(field)) ? (byte) 1 : (byte) 0;
					break;
				}
				case SignedByte or UnsignedByte: {
					var span = At(block, at, 1);
					// In an unchecked context the cast keeps the low bits: 300 becomes 44, and -1
					// becomes 0xFF.
					span[0] = (byte) ParseInteger(Value(field));
					break;
				}
				case SignedShort or UnsignedShort:
					BinaryPrimitives.WriteUInt16LittleEndian(At(block, at, 2), (ushort) ParseInteger(Value(field)));
					break;
				case SignedInt or UnsignedInt:
					BinaryPrimitives.WriteUInt32LittleEndian(At(block, at, 4), (uint) ParseInteger(Value(field)));
					break;
				case Float:
					BinaryPrimitives.WriteSingleLittleEndian(At(block, at, 4), ParseFloat(Value(field)));
					break;
				case FloatXyz or FloatXyzw: {
					var values = Vector(field, entry.Type == FloatXyzw ? 4 : 3, 0);
					for (var i = 0; i < values.Length; i++) {
						BinaryPrimitives.WriteSingleLittleEndian(At(block, at + i * 4, 4), values[i]);
					}
					break;
				}
				case Hash:
					BinaryPrimitives.WriteUInt32LittleEndian(At(block, at, 4), HashValue(field.Value));
					break;
				case IntEnum:
					BinaryPrimitives.WriteInt32LittleEndian(At(block, at, 4), (int) EnumValue(Value(field), entry, false));
					break;
				case IntFlags1 or IntFlags2:
					BinaryPrimitives.WriteInt32LittleEndian(At(block, at, 4), (int) EnumValue(Value(field), entry, true));
					break;
				case ShortFlags:
					// ShortFlags goes through the non-flag path, both here and in EnumText, so its
					// names stand for values, not bits.
					BinaryPrimitives.WriteInt16LittleEndian(At(block, at, 2), (short) EnumValue(Value(field), entry, false));
					break;
				case ByteEnum: {
					var span = At(block, at, 1);
					span[0] = (byte) EnumValue(Value(field), entry, false);
					break;
				}
				case ArrayOfChars: {
					var bytes = System.Text.Encoding.ASCII.GetBytes(field.Value.Trim());
					// Capacity is the low 16 bits of RefKey, and one byte is kept back for the
					// terminating zero. A capacity of 16 takes at most 15 characters, and a
					// capacity of 0 or 1 writes nothing. Characters outside ASCII become '?'.
					var length = Math.Min(bytes.Length, ((int) entry.RefKey & 0xFFFF) - 1);
					if (length > 0) {
						Span<byte> span = bytes.AsSpan(0, length);
						span.CopyTo(At(block, at, length));
					}
					break;
				}
				case ArrayOfBytes:
					WriteInlineArray(field, entry, items, block, at);
					break;
				case CharPointer:
					WriteString(field.Value.Trim(), block, at);
					break;
				case DataBlockPointer: {
					var bytes = Tokens(field.Value)
						.Select(t => byte.Parse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture))
						.ToArray();
					if (bytes.Length == 0) {
						break;
					}
					_open.Remove(ByteBlock);
					var reserved = Reserve(ByteBlock, bytes.Length);
					// Dropping the open ByteBlock entry gives every data-block pointer a block of
					// its own. The bytes therefore always sit at offset 0, and the writer can
					// print the whole target block.
					_open.Remove(ByteBlock);
					Span<byte> span = bytes;
					span.CopyTo(At(reserved.Block, 0, bytes.Length));
					BinaryPrimitives.WriteUInt64LittleEndian(At(block, at, 8), MetaDocument.Pointer(reserved.Block, 0));
					break;
				}
				case Structure: {
					var child = Require(entry.RefKey, $"0x{entry.RefKey:X8}");
					WriteStructure(field, child, block, at);
					break;
				}
				case Array:
					WriteArray(field, items, block, at);
					break;
			}
		}

		private void WriteString(string text, int block, int at) {
			if (text.Length == 0) {
				return;
			}
			// The terminator is stored but not counted: "abc" gives 4 bytes, a length of 3 and a
			// capacity of 4. An empty string leaves the pointer and both counts zero.
			var bytes = System.Text.Encoding.ASCII.GetBytes(text + '\0');
			var (target, offset) = Reserve(StringBlock, bytes.Length);
			Span<byte> span = bytes;
			span.CopyTo(At(target, offset, bytes.Length));
			BinaryPrimitives.WriteUInt64LittleEndian(At(block, at, 8), MetaDocument.Pointer(target, offset));
			BinaryPrimitives.WriteUInt16LittleEndian(At(block, at + 8, 2), (ushort) text.Length);
			BinaryPrimitives.WriteUInt16LittleEndian(At(block, at + 10, 2), (ushort) bytes.Length);
		}

		/// <summary>
		/// Tableau porté par un pointeur, qu'il s'agisse de structures (5), de pointeurs de structure (7) ou
		/// de valeurs simples.
		/// </summary>
		private void WriteArray(XElement field, Entry items, int block, int at) {
			int count;
			(int Block, int Offset) data;
			switch (items.Type) {
				case Structure: {
					var children = field.Elements("Item").ToList();
					count = children.Count;
					if (count == 0) {
						return;
					}
					var child = Require(items.RefKey, $"0x{items.RefKey:X8}");
					data = Reserve(items.RefKey, count * child.Size);
					for (var i = 0; i < count; i++) {
						WriteStructure(children[i], child, data.Block, data.Offset + i * child.Size);
					}
					break;
				}
				case StructurePointer: {
					var children = field.Elements("Item").ToList();
					count = children.Count;
					if (count == 0) {
						return;
					}
					// Slots whose item has no type or the type "NULL" stay zero. Each pointed
					// structure goes into its own structure's blocks, not next to the slots.
					data = Reserve(PointerBlock, count * 8);
					for (var i = 0; i < count; i++) {
						var type = children[i].Attribute("type")?.Value;
						if (string.IsNullOrEmpty(type) || type == "NULL") {
							continue;
						}
						var key = Resolve(type, key => schema.Structure(key) is not null);
						var child = Require(key, type);
						var (target, offset) = Reserve(key, child.Size);
						WriteStructure(children[i], child, target, offset);
						BinaryPrimitives.WriteUInt64LittleEndian(
							At(data.Block, data.Offset + i * 8, 8), MetaDocument.Pointer(target, offset)
						);
					}
					break;
				}
				default: {
					var size = ValueSize(items.Type);
					var values = Values(field, items.Type);
					// Values returns four strings per FloatXyz item, with w as NaN when absent.
					// The item count is a quarter of the list, and each string takes a 4-byte step
					// inside its 16-byte item. Example: 3 items give 12 strings, a count of 3 and
					// 48 bytes.
					count = items.Type == FloatXyz ? values.Count / 4 : values.Count;
					if (count == 0) {
						return;
					}
					data = Reserve(items.Type, count * size);
					for (var i = 0; i < values.Count; i++) {
						WriteValue(items.Type, values[i], data.Block, data.Offset + i * (items.Type == FloatXyz ? 4 : size));
					}
					break;
				}
			}
			BinaryPrimitives.WriteUInt64LittleEndian(At(block, at, 8), MetaDocument.Pointer(data.Block, data.Offset));
			// The same count fills both the count field and the capacity field.
			BinaryPrimitives.WriteUInt16LittleEndian(At(block, at + 8, 2), (ushort) count);
			BinaryPrimitives.WriteUInt16LittleEndian(At(block, at + 10, 2), (ushort) count);
		}

		/// <summary>
		/// Tableau rangé dans la structure même, de capacité fixe : des valeurs numériques, à défaut des
		/// octets écrits en hexadécimal.
		/// </summary>
		private void WriteInlineArray(XElement field, Entry entry, Entry items, int block, int at) {
			var capacity = (int) entry.RefKey & 0xFFFF;
			switch (items.Type) {
				case SignedByte or UnsignedByte or SignedShort or UnsignedShort or SignedInt or UnsignedInt or Float:
					var values = Values(field, items.Type);
					var size = ValueSize(items.Type);
					for (var i = 0; i < Math.Min(capacity, values.Count); i++) {
						WriteValue(items.Type, values[i], block, at + i * size);
					}
					break;
				default: {
					// Every non-hex character is dropped, and an odd last digit is ignored: "0A
					// 1b-2" gives the bytes 0x0A and 0x1B. On both paths, values past capacity are
					// dropped.
					var text = new string(field.Value.Where(Uri.IsHexDigit).ToArray());
					for (var i = 0; i < Math.Min(capacity, text.Length / 2); i++) {
						At(block, at + i, 1)[0] = byte.Parse(text.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
					}
					break;
				}
			}
		}

		/// <summary>
		/// Valeurs d'un tableau, qu'elles soient imbriquées en <c>Item</c> ou accolées dans le texte.
		/// </summary>
		private static List<string> Values(XElement field, byte type) {
			var results = new List<string>();
			var items = field.Elements("Item").ToList();
			if (type == FloatXyz) {
				foreach (var item in items) {
					results.AddRange(Vector(item, 4, float.NaN).Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
				}
				return results;
			}
			if (items.Count > 0) {
				foreach (var item in items) {
					// Hash items take the element text, not a value attribute, as a single Hash
					// field does.
					results.Add(type == Hash ? item.Value.Trim() : Value(item));
				}
				return results;
			}
			results.AddRange(Tokens(field.Value));
			return results;
		}

		private void WriteValue(byte type, string text, int block, int at) {
			switch (type) {
				case Boolean:
					At(block, at, 1)[0] = ParseBoolean(text) ? (byte) 1 : (byte) 0;
					break;
				case SignedByte or UnsignedByte:
					At(block, at, 1)[0] = (byte) ParseInteger(text);
					break;
				case SignedShort or UnsignedShort:
					BinaryPrimitives.WriteUInt16LittleEndian(At(block, at, 2), (ushort) ParseInteger(text));
					break;
				case SignedInt or UnsignedInt:
					BinaryPrimitives.WriteUInt32LittleEndian(At(block, at, 4), (uint) ParseInteger(text));
					break;
				case Hash:
					BinaryPrimitives.WriteUInt32LittleEndian(At(block, at, 4), HashValue(text));
					break;
				case Float or FloatXyz:
					BinaryPrimitives.WriteSingleLittleEndian(At(block, at, 4), ParseFloat(text));
					break;
			}
		}

		/// <summary>
		/// Valeur d'un élément d'enum par son nom ou par sa valeur ; les champs de drapeaux superposent les
		/// noms par un <c>|</c>.
		/// </summary>
		private long EnumValue(string text, Entry entry, bool flags) {
			long value = 0;
			foreach (var token in Tokens(text, '|')) {
				if (TryParseInteger(token, out var number)) {
					value |= number;
					continue;
				}
				var constant = Named(entry.RefKey, Resolve(token, key => Named(entry.RefKey, key) is not null))
					?? throw new InvalidDataException($"valeur « {token} » inconnue");
				// For flags, a named constant is a bit index, so constant 3 gives 8, while a
				// numeric token is OR'ed as is. Outside flags the first name ends the loop, so
				// "A|B" yields A only.
				value |= flags ? 1L << (int) constant : constant;
				if (!flags) {
					break;
				}
			}
			return value;
		}

		private long? Named(uint enumHash, uint name) {
			var info = schema.Enum(enumHash);
			if (info is null) {
				return null;
			}
			// Enum entries are 8 bytes each, the name hash followed by the value; the first
			// matching name wins.
			for (var offset = 0; offset + 8 <= info.Entries.Length; offset += 8) {
				if (BinaryPrimitives.ReadUInt32LittleEndian(info.Entries.AsSpan(offset)) == name) {
					return BinaryPrimitives.ReadInt32LittleEndian(info.Entries.AsSpan(offset + 4));
				}
			}
			return null;
		}

		/// <summary>
		/// Document achevé, prêt à la génération.
		/// </summary>
		public MetaDocument Finish(int rootBlock) {
			// Blocks keep their creation order, which is the order pointer block indices refer to.
			// Recorded enums that the schema does not know are left out.
			var document = schema.Template.CreateEmpty();
			foreach (var block in _blocks) {
				document.Blocks.Add(new MetaDocument.Block(block.Structure, block.Data.AsSpan(0, block.Length).ToArray()));
			}
			document.RootBlock = rootBlock;
			foreach (var hash in _structures) {
				document.Structures.Add(schema.Structure(hash)!);
			}
			foreach (var hash in _enums) {
				if (schema.Enum(hash) is { } info) {
					document.Enums.Add(info);
				}
			}
			return document;
		}
	}

	/// <summary>
	/// Document rapproché de son schéma pour la génération du XML.
	/// </summary>
	private sealed partial class Writer(MetaDocument document, Func<uint, string?> names, Func<uint, string?> values) {
		private readonly MetaDocument document = document;
		private readonly Func<uint, string?> names = names;
		private readonly Func<uint, string?> values = values;
		private readonly Dictionary<uint, Entry[]> _entries = [];

		/// <summary>
		/// Nom d'un hachage, à défaut sa forme brute reprise par ResTool.
		/// </summary>
		public string Name(uint hash) => names(hash) ?? HashName(hash);

		private static string HashName(uint hash) => $"hash_{hash:X8}";

		/// <summary>
		/// Texte d'un hachage : la valeur ou le nom qui le redonne, à défaut sa forme brute.
		/// </summary>
		private string HashText(uint hash) {
			if (hash == 0) {
				return "";
			}
			foreach (var text in new[] { values(hash), names(hash) }) {
				// A candidate is printed only if its JOAAT hash gives back the stored hash, so
				// rebuilding yields the same value. The value lookup is tried before the name, and
				// otherwise the raw form is printed.
				if (string.IsNullOrEmpty(text) || Joaat.Hash(text) != hash) {
					continue;
				}
				return text;
			}
			return HashName(hash);
		}

		private Entry[]? Entries(uint structure) {
			if (_entries.TryGetValue(structure, out var cached)) {
				return cached;
			}
			var info = document.FindStructure(structure);
			if (info is null) {
				return null;
			}
			var entries = new Entry[info.Entries.Length / 16];
			for (var i = 0; i < entries.Length; i++) {
				var span = info.Entries.AsSpan(i * 16);
				entries[i] = new Entry(
					BinaryPrimitives.ReadUInt32LittleEndian(span),
					BinaryPrimitives.ReadInt32LittleEndian(span[4..]),
					span[8],
					BinaryPrimitives.ReadInt16LittleEndian(span[10..]),
					BinaryPrimitives.ReadUInt32LittleEndian(span[12..])
				);
			}
			return _entries[structure] = entries;
		}

		private int Size(uint structure) => document.FindStructure(structure)?.Size ?? 0;

		private byte[]? Block(int block) => block >= 0 && block < document.Blocks.Count ? document.Blocks[block].Data : null;

		/// <summary>
		/// Les champs de la structure rangée dans le bloc à l'octet <paramref name="offset"/>.
		/// </summary>
		public void WriteFields(XmlText xml, uint structure, int block, int offset) {
			var entries = Entries(structure)
				?? throw new InvalidDataException($"structure {Name(structure)} non décrite dans le fichier");
			var data = Block(block) ?? throw new InvalidDataException($"bloc {block + 1} introuvable");
			// A structure whose size would run past the end of its block is rejected before any
			// field is read.
			if (offset + Size(structure) > data.Length) {
				throw new InvalidDataException($"{Name(structure)} dépasse de son bloc");
			}
			for (var i = 0; i < entries.Length; i++) {
				var entry = entries[i];
				if (entry.Name == ArrayInfo) {
					continue;
				}
				WriteField(xml, entry, ItemsOf(entries, i), data, block, offset + entry.Offset);
			}
		}

		private static Entry ItemsOf(Entry[] entries, int index) {
			var entry = entries[index];
			return entry.RefIndex >= 0 && entry.RefIndex < entries.Length && entries[entry.RefIndex].Name == ArrayInfo
				? entries[entry.RefIndex]
				: index > 0 ? entries[index - 1] : default;
		}

		private void WriteField(XmlText xml, Entry entry, Entry items, byte[] data, int block, int at) {
			var name = Name(entry.Name);
			var span = data.AsSpan(at);
			switch (entry.Type) {
				case Boolean:
					xml.Value(name, span[0] != 0);
					break;
				case SignedByte:
					xml.Value(name, (sbyte) span[0]);
					break;
				case UnsignedByte or ByteEnum:
					xml.Value(name, span[0]);
					break;
				case SignedShort:
					xml.Value(name, BinaryPrimitives.ReadInt16LittleEndian(span));
					break;
				case UnsignedShort:
					xml.Value(name, BinaryPrimitives.ReadUInt16LittleEndian(span));
					break;
				case SignedInt:
					xml.Value(name, BinaryPrimitives.ReadInt32LittleEndian(span));
					break;
				case UnsignedInt: {
					var value = BinaryPrimitives.ReadUInt32LittleEndian(span);
					// Une couleur se lit en hexadécimal, tout autre nombre en décimal.
					xml.Value(name, Name(entry.Name) == "color" ? $"0x{value:X8}" : value.ToString(CultureInfo.InvariantCulture));
					break;
				}
				case Float:
					xml.Value(name, BinaryPrimitives.ReadSingleLittleEndian(span));
					break;
				case FloatXyz:
					xml.Vector(name, new Vector3(Single(span, 0), Single(span, 1), Single(span, 2)));
					break;
				case FloatXyzw:
					xml.Vector(name, new Vector4(Single(span, 0), Single(span, 1), Single(span, 2), Single(span, 3)));
					break;
				case Hash:
					xml.Text(name, HashText(BinaryPrimitives.ReadUInt32LittleEndian(span)));
					break;
				case IntEnum:
					xml.Text(name, EnumText(entry.RefKey, BinaryPrimitives.ReadInt32LittleEndian(span), false));
					break;
				case IntFlags1 or IntFlags2:
					xml.Text(name, EnumText(entry.RefKey, BinaryPrimitives.ReadInt32LittleEndian(span), true));
					break;
				case ShortFlags:
					xml.Text(name, EnumText(entry.RefKey, BinaryPrimitives.ReadInt16LittleEndian(span), false));
					break;
				case ArrayOfChars: {
					var capacity = Math.Min((int) entry.RefKey & 0xFFFF, span.Length);
					var end = span[..capacity].IndexOf((byte) 0);
					xml.Text(name, System.Text.Encoding.ASCII.GetString(span[..(end < 0 ? capacity : end)]));
					break;
				}
				case ArrayOfBytes:
					WriteInlineArray(xml, name, entry, items, span);
					break;
				case CharPointer:
					xml.Text(name, ReadString(BinaryPrimitives.ReadUInt64LittleEndian(span), BinaryPrimitives.ReadUInt16LittleEndian(span[8..])));
					break;
				case DataBlockPointer: {
					// The pointer's offset is ignored and the whole target block is printed, which
					// matches how the builder gives each byte block its own block.
					var (target, _) = MetaDocument.DecodePointer(BinaryPrimitives.ReadUInt64LittleEndian(span));
					var bytes = Block(target) ?? [];
					xml.RawArray(name, bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).ToList(), 32);
					break;
				}
				case Structure:
					xml.Open(name);
					WriteFields(xml, entry.RefKey, block, at);
					xml.Close(name);
					break;
				case Array:
					WriteArray(xml, name, items, span);
					break;
				default:
					xml.Empty(name);
					break;
			}
		}

		private static float Single(ReadOnlySpan<byte> span, int index) => BinaryPrimitives.ReadSingleLittleEndian(span[(index * 4)..]);

		/// <summary>
		/// Texte d'un pointeur ; un pointeur nul donne une chaîne vide, et sans longueur la chaîne court
		/// jusqu'au premier zéro du bloc.
		/// </summary>
		private string ReadString(ulong pointer, int length) {
			if (pointer == 0) {
				return "";
			}
			var (block, offset) = MetaDocument.DecodePointer(pointer);
			var data = Block(block);
			if (data is null || offset >= data.Length) {
				return "";
			}
			// A zero length reads to the end of the block. In every case the text stops at the
			// first zero byte.
			var bytes = data.AsSpan(offset, Math.Min(length > 0 ? length : data.Length - offset, data.Length - offset));
			var end = bytes.IndexOf((byte) 0);
			return System.Text.Encoding.ASCII.GetString(end < 0 ? bytes : bytes[..end]);
		}

		/// <summary>
		/// Nom d'une valeur d'enum, ramené s'il y a lieu à des indices de bits superposés.
		/// </summary>
		private string EnumText(uint enumHash, int value, bool flags) {
			var info = document.Enums.Find(e => BinaryPrimitives.ReadUInt32LittleEndian(e.Info) == enumHash);
			if (info is null) {
				return value.ToString(CultureInfo.InvariantCulture);
			}
			var entries = new List<(uint Name, int Value)>();
			for (var offset = 0; offset + 8 <= info.Entries.Length; offset += 8) {
				entries.Add((
					BinaryPrimitives.ReadUInt32LittleEndian(info.Entries.AsSpan(offset)),
					BinaryPrimitives.ReadInt32LittleEndian(info.Entries.AsSpan(offset + 4))
				));
			}
			if (!flags) {
				foreach (var (name, constant) in entries) {
					if (constant == value) {
						return Name(name);
					}
				}
				return value.ToString(CultureInfo.InvariantCulture);
			}
			var named = new List<string>();
			var rest = value;
			foreach (var (name, constant) in entries) {
				// Only constants 0 to 31 can be bit indices. Bits that no name covers are written
				// as one trailing number, which the builder ORs back. Example: 11 with names at
				// bits 0 and 1 gives "A, B, 8".
				if (constant is < 0 or > 31) {
					continue;
				}
				if ((value & 1 << constant) != 0) {
					named.Add(Name(name));
					rest &= ~(1 << constant);
				}
			}
			if (rest != 0) {
				named.Add(rest.ToString(CultureInfo.InvariantCulture));
			}
			return string.Join(", ", named);
		}

		/// <summary>
		/// Tableau porté par un pointeur et son nombre d'éléments ; un pointeur de structure nul s'écrit
		/// <c>type="NULL"</c>.
		/// </summary>
		private void WriteArray(XmlText xml, string name, Entry items, ReadOnlySpan<byte> span) {
			var pointer = BinaryPrimitives.ReadUInt64LittleEndian(span);
			var count = BinaryPrimitives.ReadUInt16LittleEndian(span[8..]);
			var (target, offset) = MetaDocument.DecodePointer(pointer);
			// A null pointer forces an empty array, whatever count is stored.
			if (pointer == 0) {
				count = 0;
			}
			switch (items.Type) {
				case Structure: {
					var type = $"itemType=\"{Name(items.RefKey)}\"";
					if (count == 0) {
						xml.Empty(name, type);
						break;
					}
					var size = Size(items.RefKey);
					xml.Open(name, type);
					for (var i = 0; i < count; i++) {
						// A structure array may run past its block. Once the offset reaches the
						// block's end, reading carries on at the start of the next block.
						if (i > 0 && Block(target) is { } current && offset >= current.Length) {
							target++;
							offset = 0;
						}
						xml.Open("Item");
						WriteFields(xml, items.RefKey, target, offset);
						xml.Close("Item");
						offset += size;
					}
					xml.Close(name);
					break;
				}
				case StructurePointer: {
					if (count == 0) {
						xml.Empty(name);
						break;
					}
					var blocks = Block(target) ?? throw new InvalidDataException($"<{name}> : bloc introuvable");
					xml.Open(name);
					for (var i = 0; i < count; i++) {
						// Slots beyond the block's end read as null and are printed with
						// type="NULL".
						var value = offset + i * 8 + 8 <= blocks.Length
							? BinaryPrimitives.ReadUInt64LittleEndian(blocks.AsSpan(offset + i * 8))
							: 0UL;
						var (child, at) = MetaDocument.DecodePointer(value);
						if (value == 0 || Block(child) is null) {
							xml.Empty("Item", "type=\"NULL\"");
							continue;
						}
						var structure = document.Blocks[child].Structure;
						xml.Open("Item", $"type=\"{Name(structure)}\"");
						WriteFields(xml, structure, child, at);
						xml.Close("Item");
					}
					xml.Close(name);
					break;
				}
				case FloatXyz: {
					var data = count == 0 ? null : Block(target);
					if (data is null) {
						xml.Empty(name);
						break;
					}
					xml.Open(name);
					// Items that would run past the block's end are not printed, so fewer than
					// count may appear.
					for (var i = 0; i < count && offset + (i + 1) * 16 <= data.Length; i++) {
						var item = data.AsSpan(offset + i * 16);
						xml.Text("Item", $"{XmlText.Number(Single(item, 0))}, {XmlText.Number(Single(item, 1))}, {XmlText.Number(Single(item, 2))}, {XmlText.Number(Single(item, 3))}");
					}
					xml.Close(name);
					break;
				}
				case Hash: {
					var data = count == 0 ? null : Block(target);
					if (data is null) {
						xml.Empty(name);
						break;
					}
					xml.Open(name);
					for (var i = 0; i < count && offset + (i + 1) * 4 <= data.Length; i++) {
						xml.Text("Item", HashText(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + i * 4))));
					}
					xml.Close(name);
					break;
				}
				default: {
					var data = count == 0 ? null : Block(target);
					var results = new List<string>();
					if (data is not null) {
						var size = ValueSize(items.Type);
						for (var i = 0; i < count && offset + (i + 1) * size <= data.Length; i++) {
							results.Add(ValueText(items.Type, data.AsSpan(offset + i * size)));
						}
					}
					xml.RawArray(name, results, 10);
					break;
				}
			}
		}
	}
}

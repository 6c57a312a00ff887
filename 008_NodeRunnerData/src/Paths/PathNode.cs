  /*
   * Holds one path node's identity, position and raw attribute bytes, with read-only properties
   * that decode single bits or fields from those bytes. Values packs and unpacks all six bytes as
   * one PathNodeValues, keeping the decoding in both types aligned. IsMovedOrAdded compares
   * Position with GamePosition, so GamePosition must be set to the loaded position for change
   * tracking to work. FirstLink and LinkCount index the owning area's Links.
   */
  using System.Numerics;

  namespace NodeRunner.Data.Paths
  {
      public sealed class PathNode
      {
          /// <summary>The node's identity — the area and index together, unique globally.</summary>
          public required PathNodeId Id { get; set; }

          public required Vector3 Position { get; set; }

          /// <summary>The position as loaded, for change tracking.</summary>
          public Vector3 GamePosition { get; set; }

          public bool IsAdded { get; init; }

          /// <summary>Whether the node itself was added or moved.</summary>
          public bool IsMovedOrAdded => IsAdded || Position != GamePosition;

          public uint StreetNameHash { get; init; }

          public bool IsPedestrian { get; init; }

          public int FirstLink { get; set; }

          public int LinkCount { get; set; }

          /// <summary>Junction data; null where there is none.</summary>
          public PathJunction? Junction { get; init; }

          public byte Flags0 { get; set; }
          public byte Flags1 { get; set; }
          public byte Flags2 { get; set; }
          public byte Flags3 { get; set; }
          public byte Flags4 { get; set; }

          public byte LinkCountExtra { get; set; }

          /// <summary>The packed attribute bytes as one value.</summary>
          public PathNodeValues Values
          {
              get => new(Flags0, Flags1, Flags2, Flags3, Flags4, LinkCountExtra);
              set
              {
                  var (f0, f1, f2, f3, f4, extra) = value;
                  Flags0 = f0;
                  Flags1 = f1;
                  Flags2 = f2;
                  Flags3 = f3;
                  Flags4 = f4;
                  // Only the low three bits are stored, so 0xFF becomes 0x07; the speed category
                  // in bits 1–2 survives.
                  LinkCountExtra = (byte)(extra & 0b111);
              }
          }

          public bool IsOffRoad => (Flags0 & 0x08) != 0;             // Off_Road
          public bool NoBigVehicles => (Flags0 & 0x20) != 0;
          public bool IsSlipRoad => (Flags1 & 0x01) != 0;
          /// <summary>
          /// Shifting by three drops the low three bits and leaves a value from 0 to 31.
          /// </summary>
          public PathNodeSpecialType Special => (PathNodeSpecialType)(Flags1 >> 3);    // SpecialType, bits 3–7
          public bool NoGps => (Flags2 & 0x01) != 0;
          public bool IsJunction => (Flags2 & 0x04) != 0;
          public bool IsHighway => (Flags2 & 0x40) != 0;
          /// <summary>
          /// Either bit counts as switched off, matching PathNodeValues.With, which sets or clears
          /// both together.
          /// </summary>
          public bool IsSwitchedOff => (Flags2 & 0x80) != 0 || (Flags2 & 0x10) != 0;
          public bool IsTunnel => (Flags3 & 0x01) != 0;
          public int Density => Flags4 & 0x0F;
          /// <summary>
          /// For example, 0b110 gives (6 &gt;&gt; 1) &amp; 3 = 3.
          /// </summary>
          public int SpeedCategory => (LinkCountExtra >> 1) & 0b11;
      }
  }

  namespace NodeRunner.Data.Paths
  {
      /// <summary>
      /// The packed attribute bytes of a path node.
      /// </summary>
      public readonly record struct PathNodeValues(
          byte Flags0, byte Flags1, byte Flags2, byte Flags3, byte Flags4, byte LinkCountExtra)
      {
          /// <summary>Flags0 through Flags4: the attribute bits.</summary>
          public byte Flags0 { get; init; } = Flags0;
          /// <summary>
          /// Flags1 holds the slip-road bit at bit 0 and the special type in bits 3 to 7.
          /// </summary>
          public byte Flags1 { get; init; } = Flags1;
          public byte Flags2 { get; init; } = Flags2;
          public byte Flags3 { get; init; } = Flags3;
          public byte Flags4 { get; init; } = Flags4;

          /// <summary>The record's tail byte; bits 1–2 hold the speed category.</summary>
          public byte LinkCountExtra { get; init; } = LinkCountExtra;

          /// <summary>SpeedCategory: 0&#8211;3 (bits 1–2).</summary>
          public int Speed => (LinkCountExtra >> 1) & 0b11;

          /// <summary>Density: 0 to 15 (low nibble of Flags4).</summary>
          public int Density => Flags4 & 0x0F;

          /// <summary>SpecialType, bits 3&#8211;7 — as in <see cref="PathNode.Special"/>.</summary>
          public PathNodeSpecialType Special => (PathNodeSpecialType)(Flags1 >> 3);

          /// <returns>This word with the speed category set.</returns>
          public PathNodeValues WithSpeed(int speed) =>
              this with { LinkCountExtra = (byte)((LinkCountExtra & ~(0b11 << 1)) | ((speed & 0b11) << 1)) };

          /// <returns>This word with the density set, clamped to bits 0&#8211;3.</returns>
          public PathNodeValues WithDensity(int density) =>
              this with { Flags4 = (byte)((Flags4 & 0b11110000) | Math.Clamp(density, 0, 15)) };

          /// <returns>This word with the special-road class replaced.</returns>
          public PathNodeValues WithSpecial(PathNodeSpecialType type) =>
              this with { Flags1 = (byte)((Flags1 & 0b00000111) | (((byte)type & 0b11111) << 3)) };

          /// <returns><see langword="true"/> when the flag is set.</returns>
          public bool Has(PathNodeFlag flag) => flag switch
          {
              PathNodeFlag.OffRoad => (Flags0 & 0x08) != 0,
              PathNodeFlag.NoBigVehicles => (Flags0 & 0x20) != 0,
              PathNodeFlag.SlipRoad => (Flags1 & 0x01) != 0,
              PathNodeFlag.NoGps => (Flags2 & 0x01) != 0,
              PathNodeFlag.Highway => (Flags2 & 0x40) != 0,
              PathNodeFlag.SwitchedOff => (Flags2 & 0x80 | Flags2 & 0x10) != 0,
              PathNodeFlag.Tunnel => (Flags3 & 0x01) != 0,
              _ => false,
          };

          /// <returns>This word with the flag set or cleared.</returns>
          public PathNodeValues With(PathNodeFlag flag, bool on) => flag switch
          {
              PathNodeFlag.OffRoad => this with { Flags0 = Bit(Flags0, 0x08, on) },
              PathNodeFlag.NoBigVehicles => this with { Flags0 = Bit(Flags0, 0x20, on) },
              PathNodeFlag.SlipRoad => this with { Flags1 = Bit(Flags1, 0x01, on) },
              PathNodeFlag.NoGps => this with { Flags2 = Bit(Flags2, 0x01, on) },
              PathNodeFlag.Highway => this with { Flags2 = Bit(Flags2, 0x40, on) },
              PathNodeFlag.SwitchedOff => this with { Flags2 = Bit(Flags2, 0x80 | 0x10, on) },
              PathNodeFlag.Tunnel => this with { Flags3 = Bit(Flags3, 0x01, on) },
              _ => this,
          };

          /// <summary>
          /// Sets or clears every bit in mask at once, so SwitchedOff writes 0x80 and 0x10
          /// together.
          /// </summary>
          private static byte Bit(byte value, int mask, bool on) =>
              (byte)(on ? value | mask : value & ~mask);
      }
  }

  namespace NodeRunner.Data.Paths
  {
      /// <summary>Junction data, present only at junction nodes.</summary>
      public sealed record PathJunction(byte[] Header, byte Width, byte Depth, byte[] Heights);
  }

  namespace NodeRunner.Data.NavMeshes
  {
      /// <summary>
      /// A navmesh tile's place in the world grid; the file name spells it out as
      /// navmesh[X][Y].ynv.
      /// </summary>
      public readonly record struct NavMeshTileKey(int X, int Y)
      {
          /// <summary>
          /// X and Y are written unpadded and can be negative, e.g. navmesh[-1][5].ynv.
          /// </summary>
          public string FileName => $"navmesh[{X}][{Y}].ynv";
      }
  }

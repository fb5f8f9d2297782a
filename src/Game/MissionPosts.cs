  /*
   * Maps a mission post id to its city by the id's prefix and finds that post's map icon, building
   * a case-insensitive cache per city on first use. MissionTables loads a data table from the
   * first known folder that holds it, and reads cells with defaults for missing or unparsable
   * columns.
   */
  namespace DriftCity.Game
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using UnityEngine;
  using DriftCity.Core;

  public static class MissionPosts
  {
    /// <summary>
    /// Cache of city name to an icon lookup keyed by icon id, filled lazily by Find.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, CityMapInfo.Icon>> byCity = new Dictionary<string, Dictionary<string, CityMapInfo.Icon>>();

    //The post id's prefix tells which city the post lives in.
    public static string CityOf( string postId ) =>
      string.IsNullOrEmpty( postId ) ? null : postId.StartsWith( "post_1st" ) ? "moonpalace" :
        postId.StartsWith( "post_2nd" ) ? "koinonia" : postId.StartsWith( "post_3rd" ) ? "cras" :
        postId.StartsWith( "post_4rd" ) || postId.StartsWith( "post_4th" ) ? "oros" :
        postId.StartsWith( "post_5th" ) ? "taipei" : null;

    public static CityMapInfo.Icon Find( string postId )
    {
      string city = CityOf( postId );
      // Ids with no known prefix return null before any table is loaded.
      if(city == null) return null;
      if(!byCity.TryGetValue( city, out Dictionary<string, CityMapInfo.Icon> map ))
      {
        map = new Dictionary<string, CityMapInfo.Icon>( StringComparer.OrdinalIgnoreCase );
        foreach(CityMapInfo.Icon i in CityMapInfo.Icons( city ))
          if(!map.ContainsKey( i.Id )) map[i.Id] = i;
        byCity[city] = map;
      }
      return map.TryGetValue( postId, out CityMapInfo.Icon icon ) ? icon : null;
    }

    public static float Flat( Vector3 a, Vector3 b ) => new Vector2( a.x - b.x, a.z - b.z ).magnitude;  //distance in the XZ plane
  }

  //Reads a mission data table from the game files, trying the known data folders in turn.
  public static class MissionTables
  {
    public static List<string[]> Read( string fileName )
    {
      // Without a file system, an empty table is returned instead of throwing.
      GameFileSystem fs = DriftCityData.Files;  if(fs == null) return new List<string[]>();
      string[] candidates = { @"data\world\data\" + fileName, @"world\data\" + fileName,
                              @"data\" + fileName };
      // Paths are tried in order; a file that fails to parse is logged, and the next path is
      // tried.
      foreach(string path in candidates)
        if(fs.Exists( path ))
          try { return CityMapInfo.TdfRows( fs.Read( path ) ); }
          catch(Exception e) { Debug.LogWarning( path + ": " + e.Message ); }
      return new List<string[]>();
    }
    /// <summary>
    /// Falls back when the column is past the end of the row or the trimmed cell is not an integer.
    /// </summary>
    public static int    Int  ( string[] row, int col, int fallback = 0 )
      => col < row.Length && int.TryParse( row[col].Trim(), out int x ) ? x : fallback;
    public static float  Float( string[] row, int col, float fallback = 0 )
      => col < row.Length && float.TryParse( row[col].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float x ) ? x : fallback;
    /// <summary>
    /// A missing column or null cell gives "".
    /// </summary>
    public static string Str  ( string[] row, int col )
      => col < row.Length ? row[col] ?? "" : "";
  }
}

  /*
   * Looks up a text entry by key and fills its printf-style specifiers with the given arguments,
   * and formats a time in seconds as minutes, seconds and hundredths.
   */
  namespace DriftCity.Game
{
  using System;
  using System.Globalization;
  using System.Text.RegularExpressions;
  using UnityEngine;
  using DriftCity.Core;

  public static class MissionText
  {
    //printf-style formatting; '%%' is a literal percent.
    public static string Get( string key, params object[] args ) =>
      Printf( GameTables.Text( key ), args );

    /// <summary>
    /// Groups hold the optional '-' flag, an optional '0' flag, the width, and the kind s, d, u or
    /// i.
    /// </summary>
    static readonly Regex Spec = new Regex( @"%(-?)(0?)(\d*)([sdui])", RegexOptions.Compiled );

    public static string Printf( string fmt, params object[] args )
    {
      if(string.IsNullOrEmpty( fmt )) return "";
      // Specifiers beyond the supplied arguments receive "".
      int n = 0;  object Next() => n < args.Length ? args[n++] : "";
      string outp = Spec.Replace( fmt, m =>
      {
        object v = Next();
        string s;  char kind = m.Groups[4].Value[0];
        if(kind == 's') s = Convert.ToString( v, CultureInfo.InvariantCulture );
        else { long x = 0; try { x = Convert.ToInt64( v, CultureInfo.InvariantCulture ); } catch(Exception) {} s = x.ToString( CultureInfo.InvariantCulture ); }
        int width = m.Groups[3].Value.Length > 0 ? int.Parse( m.Groups[3].Value ) : 0;
        if(s.Length < width) s = m.Groups[1].Value == "-" ? s.PadRight( width ) :  //'-' left-justifies, else pads left with '0' or space.
                                                             s.PadLeft( width, m.Groups[2].Value == "0" ? '0' : ' ' );
        return s;
      } );
      return outp.Replace( "%%", "%" );
    }

    public static string Clock( float seconds )
    {
      if(seconds < 0) seconds = 0;
      // Whole hundredths, rounded down; 75.5 s gives c = 7550, which prints as 01'15"50.
      int c = Mathf.FloorToInt( seconds*100f );
      return $"{c/6000:00}'{(c/100)%60:00}\"{c%100:00}";
    }
  }
}

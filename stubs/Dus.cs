// Stand-in for the diagnostics library (Ixvera.Proglibs.Dus): only the calls the BAMI library makes.
using System;

namespace Ixvera.Proglibs.Dus
{
  public static class Dus
  {
    public static void Assert( bool condition, string message )
    {
      if( !condition )
      {
        throw new InvalidOperationException( "Assertion failed: " + message );
      }
    }

    public static void Fatal( string message )
    {
      throw new InvalidOperationException( "Fatal: " + message );
    }
  }
}

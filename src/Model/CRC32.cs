/*
 * Computes a CRC-32 with a 256-entry table built for each instance: each entry is its byte value
 * shifted right eight times, xoring in the polynomial whenever the bit shifted out is 1.
 */
#region Using Directives
using System;
using System.IO;
#endregion

namespace BraroNor.Automotive.AppLoader.Model
{
	/// <summary>
	/// The standard CRC-32 (reflected polynomial 0xEDB88320), as zlib computes it.
	/// </summary>
	public class CRC32
	{
		#region Instance Variables
		private uint[] table = new uint[ 256 ];
		#endregion

		#region Constructor
		public CRC32()
		{
			for( uint n = 0; n < 256; n++ )
			{
				uint c = n;
				for( int k = 0; k < 8; k++ )
				{
					c = ( ( c & 1 ) != 0 ) ? ( 0xEDB88320 ^ ( c >> 1 ) ) : ( c >> 1 );
				}
				table[ n ] = c;
			}
		}
		#endregion

		#region Public Methods
		public uint GetCrc32( Stream stream )
		{
			uint crc = 0xFFFFFFFF;
			byte[] buffer = new byte[ 65536 ];
			int count;

			// Reads from the stream's current position until Read returns 0; an empty stream gives
			// 0, since the all-ones start is inverted back.
			while( ( count = stream.Read( buffer, 0, buffer.Length ) ) > 0 )
			{
				for( int i = 0; i < count; i++ )
				{
					crc = table[ ( crc ^ buffer[ i ] ) & 0xFF ] ^ ( crc >> 8 );
				}
			}
			return( crc ^ 0xFFFFFFFF );
		}
		#endregion
	}
}

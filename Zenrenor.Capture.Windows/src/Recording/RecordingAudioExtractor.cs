namespace Zenrenor.Capture.Windows.Recording;

/// <summary>
/// Decodes a recorded video's audio into a PCM WAV file.
/// </summary>
public static class RecordingAudioExtractor
{
    /// <summary>
    /// Decodes <paramref name="recordingPath"/>'s audio stream and
    /// writes it to <paramref name="destinationPath"/> as a PCM WAV.
    /// Returns false if the recording has no decodable audio stream.
    /// </summary>
    public static bool TryExtract ( string recordingPath , int width , int height , string destinationPath )
    {
        // Width and height are required because Open configures video decoding even when only
        // audio is wanted.
        ArgumentException.ThrowIfNullOrWhiteSpace( recordingPath );
        ArgumentException.ThrowIfNullOrWhiteSpace( destinationPath );

        using var decoder = Mp4SourceReaderDecoder.Open( recordingPath , width , height , decodeAudio: true );
        // HasAudio is checked first, because TryGetAudioFormat only queries the audio stream when
        // it was selected.
        if ( !decoder.HasAudio
            || !decoder.TryGetAudioFormat( out var channels , out var sampleRate , out var bits ) )
            return false;

        if ( channels <= 0 || sampleRate <= 0 || bits <= 0 )
            return false;

        var directory = Path.GetDirectoryName( destinationPath );
        if ( !string.IsNullOrEmpty( directory ) )
            Directory.CreateDirectory( directory );

        // Write the whole WAV to a sibling partial and swap it into
        // place only once decoding finished; the partial is removed
        // on success or failure alike
        var partialPath = $"{destinationPath}.partial-{Guid.NewGuid():N}";
        try
        {
            long dataBytes = 0;

            using (var fileStream = File.Create( partialPath ))
            using (var writer = new BinaryWriter( fileStream ))
            {
                // A placeholder header with zero sizes reserves the 44 bytes. It is rewritten once
                // the data length is known.
                WriteHeader( writer , channels , sampleRate , bits , 0 );

                while ( decoder.TryReadNextAudioSample( out var pcm , out _ ) )
                {
                    if ( pcm.Length == 0 )
                        continue;
                    writer.Write( pcm );
                    dataBytes += pcm.Length;
                }

                // Returning here lets finally delete the partial, so no empty WAV is ever moved
                // into place.
                if ( dataBytes == 0 )
                    return false;

                // Flush before moving Position, so buffered PCM is not written at offset 0 over
                // the header.
                writer.Flush();
                fileStream.Position = 0;
                WriteHeader( writer , channels , sampleRate , bits , dataBytes );
                writer.Flush();
            }

            // Overwrite replaces an existing destination in a single move, so readers see either
            // the old file or the complete new one.
            File.Move( partialPath , destinationPath , overwrite: true );
            return true;
        }
        finally
        {
            // After a successful move the partial no longer exists, so this only cleans up after
            // failures or early returns.
            if ( File.Exists( partialPath ) )
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot hide the real exception or
                    // result.
                    File.Delete( partialPath );
                }
                catch ( Exception )
                {
                }
            }
        }
    }

    private static void WriteHeader ( BinaryWriter writer , int channels , int sampleRate , int bits , long dataBytes )
    {
        // Bytes per sample frame. For example, 2 channels at 16 bits gives 4.
        var blockAlign = channels * ( bits / 8 );

        writer.Write( "RIFF"u8.ToArray() );
        // The RIFF size is the file length minus 8. The header is 44 bytes, so this is 36 plus the
        // data size. The int cast caps the file at about 2 GB.
        writer.Write( (int)( 36 + dataBytes ) );
        writer.Write( "WAVE"u8.ToArray() );
        writer.Write( "fmt "u8.ToArray() );
        // 16 is the size of the PCM fmt chunk, and format tag 1 means integer PCM.
        writer.Write( 16 );
        writer.Write( (short)1 );
        writer.Write( (short)channels );
        writer.Write( sampleRate );
        // Byte rate. For example, 48000 Hz with a block align of 4 gives 192000 bytes per second.
        writer.Write( sampleRate * blockAlign );
        writer.Write( (short)blockAlign );
        writer.Write( (short)bits );
        writer.Write( "data"u8.ToArray() );
        writer.Write( (int)dataBytes );
    }
}

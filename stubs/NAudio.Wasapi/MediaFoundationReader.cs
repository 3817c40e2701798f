// Stand-in for the Windows audio endpoint layer (Media Foundation file reader), used where the
// build is not on Windows: WAV and AIFF content is read by NAudio.Core's own readers, whatever the
// file's extension; other formats (mp3 among them) are not supported here.
using System;
using System.IO;
using System.Text;

namespace NAudio.Wave
{
    public class MediaFoundationReader : WaveStream
    {
        private readonly WaveStream _reader;

        public MediaFoundationReader(string file)
        {
            var header = new byte[4];
            using (var stream = File.OpenRead(file))
                stream.ReadExactly(header, 0, Math.Min(4, (int)stream.Length));
            _reader = Encoding.ASCII.GetString(header) switch
            {
                "RIFF" or "RF64" => new WaveFileReader(file),
                "FORM" => new AiffFileReader(file),
                _ => throw new NotSupportedException($"'{file}' is neither WAV nor AIFF: other formats are not read by this stand-in."),
            };
        }

        public override WaveFormat WaveFormat => _reader.WaveFormat;

        public override long Length => _reader.Length;

        public override long Position
        {
            get => _reader.Position;
            set => _reader.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _reader.Dispose();
            base.Dispose(disposing);
        }
    }
}

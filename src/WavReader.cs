using System;
using System.IO;

namespace PeldaRex
{
    /// <summary>
    /// Lecteur de fichiers WAV autonome, sans Unity. Il rend le son mélangé en mono, avec des
    /// échantillons bornés à ±1. Un fichier refusé ne rend pas de son mais un message dans
    /// <see cref="Result.Error"/>.
    /// Formats admis : entiers (PCM) 8/16/24/32 bits et flottant 32/64 bits (IEEE 754). Pour le
    /// WAVE_FORMAT_EXTENSIBLE, c'est le sous-format qui départage. Les fichiers ont de 1 à 8 canaux
    /// et de 8 000 à 192 000 Hz ; leur taille et leur durée sont plafonnées.
    /// </summary>
    internal static class WavReader
    {
        internal const long MaxBytes = 16 * 1024 * 1024;
        internal const float MaxSeconds = 10f;

        internal sealed class Result
        {
            public float[] Mono;
            public int Rate;
            public int Channels;
            public int Bits;
            public int Format;
            public float Seconds;
            public bool Missing;
            public string Error;
        }

        internal static Result Read(string path)
        {
            var r = new Result();
            try
            {
                // `Missing` separates an absent file from a bad one; both set `Error`.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) { r.Missing = true; r.Error = "absent"; return r; }
                long len = new FileInfo(path).Length;
                // The size is checked before the whole file is read into memory (16 MiB).
                if (len > MaxBytes) { r.Error = "trop gros (" + len + " octets)"; return r; }
                return Parse(File.ReadAllBytes(path), r);
            }
            catch (Exception e) { r.Error = "illisible (" + e.GetType().Name + " : " + e.Message + ")"; return r; }
        }

        internal static Result Parse(byte[] b, Result r)
        {
            if (r == null) r = new Result();
            if (b == null || b.Length < 12 || !Tag(b, 0, "RIFF") || !Tag(b, 8, "WAVE"))
            { r.Error = "pas un fichier WAV (en-tête RIFF/WAVE absent)"; return r; }
            int fmtAt = -1, fmtLen = 0, dataAt = -1; long dataLen = 0;
            int pos = 12;
            // Each chunk has an 8-byte header: a 4-character id and a little-endian uint32 size.
            // If an id repeats, the later chunk wins.
            while (pos + 8 <= b.Length)
            {
                long sz = BitConverter.ToUInt32(b, pos + 4);
                int body = pos + 8;
                if (Tag(b, pos, "fmt "))
                {
                    // Clamped to the bytes actually present, so the `fmtLen < 16` check guards the
                    // reads at offsets 0 to 15.
                    fmtAt = body; fmtLen = (int)Math.Min(sz, b.Length - body);
                }
                else if (Tag(b, pos, "data"))
                {
                    // A `data` chunk that claims more bytes than the file holds is rejected, not
                    // cut short.
                    if (sz > b.Length - body) { r.Error = "coupé (" + (b.Length - body) + " octets de son sur " + sz + " annoncés)"; return r; }
                    dataAt = body; dataLen = sz;
                }
                // Any other oversized chunk ends the walk; `fmt` and `data` found so far are still
                // used.
                if (sz > b.Length - body) break;
                // Chunks are padded to an even size. A 7-byte chunk moves on by 8 + 7 + 1 = 16.
                pos = body + (int)sz + (int)(sz & 1);
            }
            if (fmtAt < 0 || fmtLen < 16) { r.Error = "illisible (bloc « fmt » absent ou trop court)"; return r; }
            if (dataAt < 0) { r.Error = "illisible (bloc « data » absent)"; return r; }
            int format = BitConverter.ToUInt16(b, fmtAt);
            int ch = BitConverter.ToUInt16(b, fmtAt + 2);
            int rate = BitConverter.ToInt32(b, fmtAt + 4);
            int blockAlign = BitConverter.ToUInt16(b, fmtAt + 12);
            int bits = BitConverter.ToUInt16(b, fmtAt + 14);
            // WAVE_FORMAT_EXTENSIBLE : le format réel est dans le sous-format, 24 octets plus loin
            if (format == 0xFFFE && fmtLen >= 26) format = BitConverter.ToUInt16(b, fmtAt + 24);
            r.Format = format; r.Channels = ch; r.Rate = rate; r.Bits = bits;
            bool okInt = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            // flottant en 32 ou 64 bits
            bool okFloat = format == 3 && (bits == 32 || bits == 64);
            if (!okInt && !okFloat)
            { r.Error = "format non pris en charge (format " + format + ", " + bits + " bits)"; return r; }
            if (ch < 1 || ch > 8 || rate < 8000 || rate > 192000)
            { r.Error = "réglages impossibles (" + ch + " canaux, " + rate + " Hz)"; return r; }
            int frame = (bits / 8) * ch;
            // le pas d'une trame est blockAlign s'il couvre au moins la trame calculée, sinon la
            // taille calculée
            int step = blockAlign >= frame ? blockAlign : frame;
            long frames = dataLen / step;
            if (frames <= 0) { r.Error = "vide (aucun échantillon)"; return r; }
            r.Seconds = (float)frames / rate;
            // 441 000 frames at 44 100 Hz is 10.0 s and is accepted; one frame more is refused.
            if (r.Seconds > MaxSeconds) { r.Error = "trop long (" + r.Seconds.ToString("0.0") + " s)"; return r; }
            float[] mono = new float[frames];
            for (long f = 0; f < frames; f++)
            {
                int o = dataAt + (int)(f * step);
                float acc = 0f;
                for (int c = 0; c < ch; c++) acc += Sample(b, o + c * (bits / 8), bits, okFloat);
                // Channels are averaged. Left 0.5 and right −0.5 give 0.
                mono[f] = acc / ch;
            }
            r.Mono = mono;
            return r;
        }

        private static float Sample(byte[] b, int at, int bits, bool flt)
        {
            float f;
            // 8-bit samples are unsigned with 128 as silence: 0 gives −1, 255 gives about 0.992.
            if (flt) f = bits == 32 ? BitConverter.ToSingle(b, at) : (float)BitConverter.ToDouble(b, at);
            else if (bits == 8) f = (b[at] - 128) / 128f;
            else if (bits == 16) f = BitConverter.ToInt16(b, at) / 32768f;
            else if (bits == 24)
            {
                int v = b[at] | (b[at + 1] << 8) | (b[at + 2] << 16);
                // Sign extension of little-endian 24-bit: bytes 00 00 80 give −8 388 608, which is
                // −1.0.
                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                f = v / 8388608f;
            }
            else f = BitConverter.ToInt32(b, at) / 2147483648f;
            // Float data can hold NaN, infinity or values beyond ±1. These become 0 or are
            // clamped.
            return float.IsNaN(f) || float.IsInfinity(f) ? 0f : Clamp1(f);
        }

        // bornage à ±1 sans UnityEngine.Mathf (cette classe doit rester utilisable hors Unity)
        private static float Clamp1(float f) { return f < -1f ? -1f : (f > 1f ? 1f : f); }

        private static bool Tag(byte[] b, int at, string tag)
        {
            if (at < 0 || at + 4 > b.Length) return false;
            for (int i = 0; i < 4; i++) if (b[at + i] != tag[i]) return false;
            return true;
        }
    }
}

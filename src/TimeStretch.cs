/*
 * Shortens the tail of an interleaved audio buffer: frames before a split point are copied
 * unchanged, and the rest is rebuilt by overlap-adding Hann-windowed grains whose read position
 * moves faster than the write position, the step growing linearly toward maxSpeed. AccelerateEnd
 * runs the grain loop. BestMatch picks each grain's start by correlating a mono downmix against
 * the natural continuation of the previous grain. The summed grains are divided by their window
 * weight and cross-faded into the copied head over one hop, then every output sample goes through
 * gain and SoftClip.
 */
using System;

namespace PeldaRex
{
    // Étirement temporel par recouvrement (WSOLA) : accélère progressivement la fin d'un son.
    internal static class TimeStretch
    {
        /// <summary>
        /// Grain length in frames.
        /// </summary>
        private const int CrossLen = 2048;
        /// <summary>
        /// Half of CrossLen, so every interior output frame is covered by exactly two grains whose
        /// Hann weights sum to 1.
        /// </summary>
        private const int Hop = 1024;
        /// <summary>
        /// A grain start may move at most this many frames either side of its nominal read
        /// position.
        /// </summary>
        private const int SearchTol = 512;
        private const int MatchLen = 1024;
        /// <summary>
        /// Extra output frames allocated beyond the estimated length of the accelerated part.
        /// </summary>
        private const int OutMargin = 8192;
        /// <summary>
        /// Samples with magnitude up to Knee pass through unchanged; above it they bend toward Knee
        /// + KneeSpan, i.e. 1.0.
        /// </summary>
        private const float Knee = 0.9f;
        private const float KneeSpan = 0.1f;

        // Sortie = début (lu à vitesse 1) + fin accélérée jusqu'à maxSpeed, atteinte en rampSeconds, raccordée par un fondu enchaîné.
        internal static float[] AccelerateEnd(float[] src, int ch, int rate, float rampSeconds, float maxSpeed, float gain, out int outFrames)
        {
            int n = src.Length / ch;
            // Average speed of a linear ramp from 1 to maxSpeed, e.g. maxSpeed 3 gives 2.
            double meanSpeed = (1.0 + maxSpeed) * 0.5;
            // Input frames consumed while ramping: rampSeconds 1, maxSpeed 3 at 48000 Hz gives
            // 96000, capped at half the input.
            int rampOut = (int)(rampSeconds * meanSpeed * rate);
            if (rampOut > n / 2)
            {
                rampOut = n / 2;
            }

            int splitIn = n - rampOut;
            // The head is copied up to one hop before the split, and the first grain is read from
            // simEnd, so the cross-fade starts inside audio that is still played at speed 1.
            int simEnd = Math.Max(0, splitIn - Hop);
            // Expected output length of the accelerated part plus margin, e.g. 96000 / 2 + 8192 =
            // 56192 frames.
            int outCap = (int)(rampOut / meanSpeed) + OutMargin;
            float[] dst = new float[outCap * ch];
            // Total window weight written to each output frame, used later to normalise the
            // overlap-add.
            float[] wSum = new float[outCap];

            float[] win = new float[CrossLen];
            for (int k = 0; k < CrossLen; k++)
            {
                win[k] = 0.5f - 0.5f * (float)Math.Cos(2.0 * Math.PI * k / CrossLen);
            }

            // Lowest frame a candidate or target window can touch; mono covers from here to the
            // end of the input.
            int matchStart = Math.Max(0, simEnd - SearchTol - CrossLen);
            float[] mono = new float[n - matchStart];
            for (int s = matchStart; s < n; s++)
            {
                float v = 0f;
                for (int c = 0; c < ch; c++)
                {
                    v += src[s * ch + c];
                }

                mono[s - matchStart] = v / ch;
            }

            // write is the output frame of the next grain (0 maps to result frame simEnd),
            // lastStart the input start of the previous grain, and readF the fractional nominal
            // read position.
            int write = 0;
            int lastStart = simEnd;
            int outLast = 0;
            double readF = simEnd;
            // The first grain is taken exactly at simEnd without searching, so it lines up with
            // the copied head.
            bool startFixed = true;

            while (true)
            {
                // Time lags one hop, so the first two grains both use speed 1.
                double t = Math.Max(0, write - Hop) / (double)rate;
                // Linear from 1 to maxSpeed over rampSeconds, then held: maxSpeed 3, rampSeconds
                // 1, t 0.5 gives 2.
                double ramp = 1.0 + (maxSpeed - 1.0) * Math.Min(1.0, t / rampSeconds);
                int nominal = (int)Math.Round(readF);

                // The natural target is where the previous grain would continue at speed 1
                // (lastStart + Hop); candidates are limited so a whole grain fits in the input.
                int ci = startFixed ? nominal : BestMatch(mono, matchStart, lastStart + Hop, nominal, SearchTol, MatchLen, n - CrossLen);
                startFixed = false;
                // The loop ends as soon as a grain would run past the input or the output buffer.
                if (ci < 0 || ci + CrossLen > n || write + CrossLen > outCap)
                {
                    break;
                }

                for (int j = 0; j < CrossLen; j++)
                {
                    float w = win[j];
                    int srcBase = (ci + j) * ch;
                    int dstBase = (write + j) * ch;
                    for (int c = 0; c < ch; c++)
                    {
                        dst[dstBase + c] += src[srcBase + c] * w;
                    }

                    wSum[write + j] += w;
                }

                outLast = write + CrossLen;
                lastStart = ci;
                write += Hop;
                // Input advances ramp times as far as output per grain, which produces the
                // acceleration.
                readF += ramp * Hop;
            }

            // The final hop of the last grain is dropped, because no later grain overlaps it.
            int fadeFrames = Math.Max(0, outLast - Hop);
            outFrames = simEnd + fadeFrames;
            float[] result = new float[outFrames * ch];
            Array.Copy(src, 0, result, 0, simEnd * ch);

            for (int j = 0; j < fadeFrames; j++)
            {
                float w = wSum[j];
                for (int c = 0; c < ch; c++)
                {
                    // Division by the window sum restores unit gain; frames with almost no weight,
                    // such as the first one where the window is 0, become silence.
                    float mixed = w > 1e-3f ? (dst[j * ch + c] / w) : 0f;
                    // Over the first hop the output fades linearly from the original continuation
                    // to the rebuilt signal, e.g. half of each at j = 512.
                    if (j < Hop && (simEnd + j) < n)
                    {
                        float ramp = j / (float)Hop;
                        mixed = src[(simEnd + j) * ch + c] * (1f - ramp) + mixed * ramp;
                    }

                    result[(simEnd + j) * ch + c] = mixed;
                }
            }

            for (int i = 0; i < result.Length; i++)
            {
                // Gain and saturation apply to the copied head as well as to the rebuilt tail.
                result[i] = SoftClip(result[i] * gain);
            }

            return result;
        }

        /// <summary>
        /// Returns the start within ±tol of nominal whose len frames best match the frames at
        /// natural, scored as cross-correlation divided by the candidate's RMS energy; the target's
        /// energy is the same for every candidate, so it is left out.
        /// </summary>
        private static int BestMatch(float[] mono, int monoStart, int natural, int nominal, int tol, int len, int maxStart)
        {
            int best = nominal;
            double bestScore = double.NegativeInfinity;
            int from = Math.Max(monoStart, nominal - tol);
            int to = Math.Min(maxStart, nominal + tol);
            // If the target window falls outside mono, no search is done and nominal is clamped
            // into [from, to].
            if (natural - monoStart < 0 || natural + len - monoStart > mono.Length)
            {
                return Math.Min(Math.Max(nominal, from), to);
            }

            // The first pass tries every second candidate using every fourth sample; the second
            // refines ±2 frames around the best one using every sample.
            for (int pass = 0; pass < 2; pass++)
            {
                int passFrom = pass == 0 ? from : Math.Max(from, best - 2);
                int passTo = pass == 0 ? to : Math.Min(to, best + 2);
                int passStep = pass == 0 ? 2 : 1;
                int passDecim = pass == 0 ? 4 : 1;
                for (int candidate = passFrom; candidate <= passTo; candidate += passStep)
                {
                    // Candidates only increase, so once a window would pass the end of mono, all
                    // later ones would too.
                    if (candidate + len - monoStart > mono.Length)
                    {
                        break;
                    }

                    double cross = 0.0;
                    // The small starting energy keeps the division finite on silent candidates.
                    double energy = 1e-9;
                    for (int k = 0; k < len; k += passDecim)
                    {
                        float target = mono[natural - monoStart + k];
                        float other = mono[candidate - monoStart + k];
                        cross += target * other;
                        energy += other * other;
                    }

                    double score = cross / Math.Sqrt(energy);
                    // A strict comparison keeps the earliest candidate when scores tie.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = candidate;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Continuous and with slope 1 at the knee; for example x = 1.0 gives 0.9 + 0.1·tanh(1) ≈
        /// 0.976, and large inputs approach ±1.0.
        /// </summary>
        internal static float SoftClip(float x)
        {
            float a = Math.Abs(x);
            if (a <= Knee)
            {
                return x;
            }

            float y = Knee + KneeSpan * (float)Math.Tanh((a - Knee) / KneeSpan);
            return x < 0f ? -y : y;
        }
    }
}

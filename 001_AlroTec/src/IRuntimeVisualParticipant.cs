/*
 * Declares contracts for runtime visuals: a pure-visual flag and write-only render suppression, a
 * reusable variant that reports retained bytes and can rewind, and opacity reporting.
 */
namespace AlroTec
{
    public interface IRuntimeVisualParticipant
    {
        bool PureVisual { get; }

        bool SuppressRendering { set; }
    }

    public interface IRuntimeReusableVisual : IRuntimeVisualParticipant
    {
        long RetainedBytes { get; }

        void RewindVisual();
    }

    public interface IRuntimeVisualOpacity
    {
        float RuntimeOpacity { get; }

        bool OpacityChanging { get; }
    }
}

/*
 * Tags a transcript's origin as lens or voice, pinned to 0 and 1.
 */
namespace Solraro.App.Services.Transcription;

public enum TranscriptSource { Lens = 0, Voice = 1 }

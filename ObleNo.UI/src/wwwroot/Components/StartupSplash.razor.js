// Module for StartupVideoInterop (StartupPresentation.cs): plays the splash video.
// Resolves true when playback started, false when the browser refused it.
export async function start(video) {
    video.muted = true;
    try {
        await video.play();
        return true;
    } catch {
        return false;
    }
}

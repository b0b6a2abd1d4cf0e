namespace Zenrenor.Capture.Mac.Native;

/// <summary>What a <see cref="SampleBufferDelegate"/> hands its deliveries to.</summary>
internal interface ISampleBufferReceiver
{
    /// <summary>
    /// One CMSampleBuffer, borrowed for the call. <paramref name="type"/> is -1 for an AVCapture
    /// output, otherwise the SCStreamOutputType.
    /// </summary>
    void Receive(nint sampleBuffer, long type);

    /// <summary>The producer stopped: -1 when a capture session failed, 0 or the NSError code when a stream stopped.</summary>
    void ProducerStopped(long code);
}

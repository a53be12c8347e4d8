/*
 * The three observer calls as a struct-friendly interface, so one generic loop body can feed
 * either an observer or a bundle of callbacks without boxing.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// A receiver of values, an error and completion.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
internal interface IDirectSink<in T>
{
    /// <summary>Receives a value.</summary>
    /// <param name="value">The value.</param>
    void Next(T value);

    /// <summary>Receives the error that ends the stream.</summary>
    /// <param name="error">The error.</param>
    void Error(Exception error);

    /// <summary>Receives the completion that ends the stream.</summary>
    void Completed();
}

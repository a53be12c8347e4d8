// Namespaces that files of this library use without a using line of their own.
global using System.Diagnostics;
global using ReactiveUI.Primitives.Concurrency;
global using ReactiveUI.Primitives.Disposables;
global using ReactiveUI.Primitives.Internal;
global using ReactiveUI.Primitives.Signals;

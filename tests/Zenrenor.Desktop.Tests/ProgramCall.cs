using System.Reflection;

namespace Zenrenor.Desktop.Tests;

/// <summary>Reaches Program's private dispatch and worker entry points.</summary>
internal static class ProgramCall
{
    /// <summary>
    /// The when filter rethrows the inner exception only when there is one. Otherwise the wrapper
    /// propagates unchanged.
    /// </summary>
    public static object? Invoke(string method, params object[] args)
    {
        try
        {
            return typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// The cast passes the array as one argument, so it is not spread over params.
    /// </summary>
    public static int Run(params string[] args) => (int)Invoke("Run", (object)args)!;
}

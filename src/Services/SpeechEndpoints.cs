using Microsoft.AspNetCore.Builder;

namespace Elsatra.Services;

/// <summary>Speech routes: the program names none, so none is mapped.</summary>
public static class SpeechEndpoints
{
    public static void Register(WebApplication app)
    {
    }
}

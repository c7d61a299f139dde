/*
 * Routes framework log messages to LogUtils.WriteFrameworkLog through one logger per category, and
 * all these loggers share the provider's scope provider. Messages below Error are written only
 * while LogUtils.DebugFileEnabled is set, and level None is never written.
 */
using Microsoft.Extensions.Logging;
using CalteTra.Utils;

namespace CalteTra.Logging;

public sealed class DailyFileLoggerProvider : ILoggerProvider, ISupportExternalScope
{
    private IExternalScopeProvider _scopeProvider = new LoggerExternalScopeProvider();

    public ILogger CreateLogger(string categoryName)
    {
        // The lambda reads the field on each call, so a later SetScopeProvider also reaches
        // loggers that already exist.
        return new CategoryLogger(categoryName, () => _scopeProvider);
    }

    public void SetScopeProvider(IExternalScopeProvider scopeProvider)
    {
        // A null argument falls back to a fresh provider, so BeginScope always has a provider to
        // push onto.
        _scopeProvider = scopeProvider ?? new LoggerExternalScopeProvider();
    }

    public void Dispose()
    {
    }

    private sealed class CategoryLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly Func<IExternalScopeProvider> _getScopeProvider;

        public CategoryLogger(string categoryName, Func<IExternalScopeProvider> getScopeProvider)
        {
            _categoryName = categoryName;
            _getScopeProvider = getScopeProvider;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull
        {
            return _getScopeProvider().Push(state);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.None && (LogUtils.DebugFileEnabled || logLevel >= LogLevel.Error);
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The level name is upper-cased, for example Warning becomes "WARNING". The final flag
            // is true only for Error and Critical.
            LogUtils.WriteFrameworkLog(logLevel.ToString().ToUpperInvariant(), _categoryName,
                formatter(state, exception), exception, logLevel >= LogLevel.Error);
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Simple service locator for managing game services.
/// </summary>
public static class ServiceLocator
{
    /// <summary>
    /// Services are keyed by the exact type used at registration. Get&lt;T&gt; finds only entries
    /// registered under that same T, not under a base or derived type.
    /// </summary>
    private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
    private static bool _isInitialized;

    /// <summary>
    /// Registers a service instance.
    /// </summary>
    public static void Register<T>(T service) where T : class
    {
        Type type = typeof(T);
        if (_services.ContainsKey(type))
        {
            Debug.LogWarning($"ServiceLocator: Сервис {type.Name} уже зарегистрирован. Заменяем.");
            // Re-registering replaces the earlier instance and only logs a warning.
            _services[type] = service;
        }
        else
        {
            _services.Add(type, service);
        }
    }

    /// <summary>
    /// Registers a service instance for a compatible contract type.
    /// </summary>
    public static void Register(Type type, object service)
    {
        // Only this overload rejects null.
        if (service == null)
        {
            Debug.LogError($"ServiceLocator: Попытка зарегистрировать null для типа {type.Name}");
            return;
        }

        if (_services.ContainsKey(type))
        {
            Debug.LogWarning($"ServiceLocator: Сервис {type.Name} уже зарегистрирован. Заменяем.");
            _services[type] = service;
        }
        else
        {
            _services.Add(type, service);
        }
    }

    /// <summary>
    /// Gets a service instance by type.
    /// </summary>
    public static T Get<T>() where T : class
    {
        Type type = typeof(T);
        if (_services.TryGetValue(type, out var service))
        {
            // Returns null if the stored object is not a T, which the non-generic Register allows.
            return service as T;
        }

        // Missing services log an error. IsRegistered can be checked first to avoid it.
        Debug.LogError($"ServiceLocator: Сервис {type.Name} не зарегистрирован!");
        return null;
    }

    /// <summary>
    /// Checks if a service is registered.
    /// </summary>
    public static bool IsRegistered<T>() where T : class
    {
        return _services.ContainsKey(typeof(T));
    }

    /// <summary>
    /// Clears all registered services.
    /// </summary>
    public static void Clear()
    {
        _services.Clear();
        // The flag is reset with the services, so Initialize can run again after Clear.
        _isInitialized = false;
    }

    /// <summary>
    /// Marks the locator as initialized.
    /// </summary>
    public static void Initialize()
    {
        // Initialize only sets a flag and does not touch registered services.
        if (_isInitialized)
        {
            Debug.LogWarning("ServiceLocator уже инициализирован.");
            return;
        }

        _isInitialized = true;
        Debug.Log("ServiceLocator инициализирован.");
    }
}

/*
 * Resolves view models from the dependency injection container, logging each lookup and logging
 * and rethrowing any failure.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Microsoft.Extensions.Logging;
using GarveRa.WPF.ViewModels;

namespace GarveRa.WPF.Services;

public class NavigationService : INavigationService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<NavigationService> _logger;

    public NavigationService(IServiceProvider serviceProvider, ILogger<NavigationService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public T GetViewModel<T>() where T : class
    {
        try
        {
            // Throws when T is not registered; scope and lifetime follow its registration.
            var viewModel = _serviceProvider.GetRequiredService<T>();
            _logger.LogDebug("Retrieved ViewModel of type: {Type}", typeof(T).Name);
            return viewModel;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get ViewModel of type: {Type}", typeof(T).Name);
            throw;
        }
    }

    public void NavigateTo<T>() where T : class
    {
        try
        {
            // Resolution goes through GetViewModel, so a failure is logged once there and again
            // here before being rethrown.
            var viewModel = GetViewModel<T>();
            _logger.LogDebug("Navigated to ViewModel: {Type}", typeof(T).Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to navigate to ViewModel: {Type}", typeof(T).Name);
            throw;
        }
    }
} 

using AutoMapper;
using FluentValidation;
using MediatR;
using MediatR.Pipeline;
using Microsoft.Extensions.DependencyInjection;
using PELSATRA;
using PELSATRA.Nucleus;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Services.DataManipulationService;
using PELSATRA.Nucleus.Features.Generic.Behaviors;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Features.Generic.Queries.Behaviors.Pre;
using PELSATRA.Nucleus.Services;
using PELSATRA.Nucleus.Services.TenantService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Extensions.DependencyInjection;

public static class IServiceCollectionExtensionsw
{
    public static IServiceCollection AddApplicationLayer(this IServiceCollection services)
    {
        services.AddAutoMapper().AddValidators().AddMediator().AddModelServices();
        services.AddScoped<IDataManipulationService, DataManipulationService>()
            .AddScoped<IAuthorizationService, AuthorizationService>()
            .AddScoped<ITenantService, TenantService>();
        return services;
    }

    public static IServiceCollection AddAutoMapper(this IServiceCollection services)
    {
        services.AddAutoMapper(config =>
        {
            config.AddMaps(Assembly.GetAssembly(typeof(User)));

            var models = (from t in (Assembly.GetAssembly(typeof(User)))?.GetTypes()
                          where (from i in t.GetInterfaces()
                                 where i.IsSubclassOfRawGeneric(typeof(IModel))
                                 select i).Any() && !t.IsAbstract && t.IsClass
                          select t);

            foreach (var model in models)
            {
                config.CreateMap(model, model);
            }
        });

        return services;
    }

    #region MediatR

    private static IServiceCollection AddMediator(this IServiceCollection services)
    {
        services.AddMediatR(config =>
        {
            config.RegisterServicesFromAssembly(Assembly.GetExecutingAssembly());
            config.AddBehavior(typeof(IPipelineBehavior<,>), typeof(ValidationBehavior<,>), ServiceLifetime.Transient);
            // MediatR 12.1 and later no longer take the pre-processors (the rules) with the handlers, nor run them unless added here.
            foreach (var preProcessor in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters
                         && t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequestPreProcessor<>))))
            {
                config.AddRequestPreProcessor(preProcessor);
            }
        });


        services.AddMediatorQueryHandler(typeof(GetAllQueryHandler<,>), typeof(GetAllQuery<>), typeof(GetAllPreProcessor<,>));
        services.AddMediatorQueryHandler(typeof(GetByIdQueryHandler<,>), typeof(GetByIdQuery<>), typeof(GetByIdPreProcessor<,>));
        services.AddMediatorQueryHandler(typeof(GetWithPaginationQueryHandler<,>), typeof(GetWithPaginationQuery<>), typeof(GetWithPaginationPreProcessor<,>));

        services.AddMediatorCommandHandler(typeof(CreateCommandHandler<,,>), typeof(CreateCommand<,>), typeof(CreatePreProcessor<,,>));
        services.AddMediatorCommandHandler(typeof(DeleteCommandHandler<,>), typeof(DeleteCommand<>), typeof(DeletePreProcessor<,>));
        services.AddMediatorCommandHandler(typeof(UpdateCommandHandler<,,>), typeof(UpdateCommand<,>), typeof(UpdatePreProcessor<,,>));

        return services;
    }

    private static void AddMediatorCommandHandler(this IServiceCollection services, Type handlerType, Type requestType, params Type[] preProcessTypes)
    {
        var models = (from t in (Assembly.GetAssembly(typeof(User)))?.GetTypes()
                      where (from i in t.GetInterfaces()
                             where i.IsSubclassOfRawGeneric(typeof(IModel))
                             select i).Any() && t.IsSubclassOf(typeof(BaseModel)) && !t.IsAbstract && t.IsClass
                      select t);

        var handlers = (from t in (Assembly.GetExecutingAssembly())?.GetTypes()
                        where t.IsClass && !t.IsAbstract && t.IsSubclassOfRawGeneric(handlerType)
                        select t);

        foreach (var model in models)
        {
            Type? ihandler=null;
            Type? handler = null;
            Type? preProcessType = null;
            Type modelType = model;

            Type responseType = typeof(IServiceResponse<>).MakeGenericType(modelType);

            Type? validatorType = null;
            Type? validatorType2 = null;

            var attribute = model.GetCustomAttribute<ModelAttribute>(false);


            if (attribute != null)
            {
                ihandler = null;
                handler = null;
                preProcessType = null;
                modelType = attribute.Response;

                responseType = typeof(IServiceResponse<>).MakeGenericType(modelType);
                if (handlerType.Name.Contains("Create", StringComparison.OrdinalIgnoreCase))
                {

                    handler = handlerType.MakeGenericType(model, attribute.CreateInput, attribute.Response);


                    Type makeRequestType = requestType.MakeGenericType(attribute.CreateInput, attribute.Response);

                    ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                    preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);

                    validatorType = typeof(IValidator<>).MakeGenericType(makeRequestType);

                    validatorType2 = typeof(PELSATRA.Nucleus.Features.Generic.Commands.Validators.CreateValidator<,>).MakeGenericType(attribute.CreateInput, attribute.Response);
                }
                else if (handlerType.Name.Contains("Delete", StringComparison.OrdinalIgnoreCase))
                {
                    handler = handlerType.MakeGenericType(model, attribute.Response);

                    Type makeRequestType = requestType.MakeGenericType(attribute.Response);

                    ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                    preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);

                    validatorType = typeof(IValidator<>).MakeGenericType(makeRequestType);

                    validatorType2 = typeof(PELSATRA.Nucleus.Features.Generic.Commands.Validators.DeleteValidator<>).MakeGenericType(attribute.Response);
                }
                else if (handlerType.Name.Contains("Update", StringComparison.OrdinalIgnoreCase))
                {
                    handler = handlerType.MakeGenericType(model, attribute.UpdateInput, attribute.Response);

                    Type makeRequestType = requestType.MakeGenericType(attribute.UpdateInput, attribute.Response);

                    ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                    preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);

                    validatorType = typeof(IValidator<>).MakeGenericType(makeRequestType);

                    validatorType2 = typeof(PELSATRA.Nucleus.Features.Generic.Commands.Validators.UpdateValidator<,>).MakeGenericType(attribute.UpdateInput, attribute.Response);
                }

                if (handler != null && ihandler != null)
                {
                    bool add = !handlers.Any(h => h.IsSubclassOf(handler));
                    if (add)
                    {


                        services.AddScoped(ihandler, handler);
                    }

                    if (preProcessType != null)
                    {
                        foreach (var type in preProcessTypes)
                        {

                            Type? preProcessType2 = null;

                            if (handlerType.Name.Contains("Create", StringComparison.OrdinalIgnoreCase))
                            {
                                preProcessType2 = type.MakeGenericType(model, attribute.CreateInput, attribute.Response);
                            }
                            else if (handlerType.Name.Contains("Delete", StringComparison.OrdinalIgnoreCase))
                            {
                                preProcessType2 = type.MakeGenericType(model, attribute.Response);
                            }
                            else if (handlerType.Name.Contains("Update", StringComparison.OrdinalIgnoreCase))
                            {
                                preProcessType2 = type.MakeGenericType(model, attribute.UpdateInput, attribute.Response);
                            }

                            if (preProcessType2 != null)
                            {
                                services.AddScoped(preProcessType, preProcessType2);

                            }
                        }
                    }

                    if (validatorType != null && validatorType2 != null)
                    {
                        services.AddScoped(validatorType, validatorType2);

                    }
                }

            }

            ihandler = null;
            handler = null;
            preProcessType = null;
            modelType = model;
            responseType = typeof(IServiceResponse<>).MakeGenericType(modelType);
            if (handlerType.Name.Contains("Create", StringComparison.OrdinalIgnoreCase))
            {
                handler = handlerType.MakeGenericType(model, model, model);

                Type makeRequestType = requestType.MakeGenericType(model, model);

                ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);
            }
            else if (handlerType.Name.Contains("Delete", StringComparison.OrdinalIgnoreCase))
            {
                handler = handlerType.MakeGenericType(model, model);

                Type makeRequestType = requestType.MakeGenericType(model);

                ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);
            }
            else if (handlerType.Name.Contains("Update", StringComparison.OrdinalIgnoreCase))
            {
                handler = handlerType.MakeGenericType(model, model, model);

                Type makeRequestType = requestType.MakeGenericType(model, model);

                ihandler = typeof(IRequestHandler<,>).MakeGenericType(makeRequestType, responseType);

                preProcessType = typeof(IRequestPreProcessor<>).MakeGenericType(makeRequestType);
            }


            if (handler != null && ihandler != null)
            {
                bool add = !handlers.Any(h => h.IsSubclassOf(handler));
                if (add)
                {


                    services.AddScoped(ihandler, handler);
                }

                if (preProcessType != null)
                {
                    foreach (var type in preProcessTypes)
                    {

                        Type? preProcessType2 = null;

                        if (handlerType.Name.Contains("Create", StringComparison.OrdinalIgnoreCase))
                        {
                            preProcessType2 = type.MakeGenericType(model, model, model);
                        }
                        else if (handlerType.Name.Contains("Delete", StringComparison.OrdinalIgnoreCase))
                        {
                            preProcessType2 = type.MakeGenericType(model, model);
                        }
                        else if (handlerType.Name.Contains("Update", StringComparison.OrdinalIgnoreCase))
                        {
                            preProcessType2 = type.MakeGenericType(model, model, model);
                        }

                        if (preProcessType2 != null)
                        {
                            services.AddScoped(preProcessType, preProcessType2);
                        }
                    }
                }
            }


        }
    }

    private static void AddMediatorQueryHandler(this IServiceCollection services, Type handlerType, Type requestType, params Type[] preProcessTypes)
    {
        var models = (from t in (Assembly.GetAssembly(typeof(User)))?.GetTypes()
                      where (from i in t.GetInterfaces()
                             where i.IsSubclassOfRawGeneric(typeof(IModel))
                             select i).Any() && t.IsSubclassOf(typeof(BaseModel)) && !t.IsAbstract && t.IsClass
                      select t);

        var handlers = (from t in (Assembly.GetExecutingAssembly())?.GetTypes()
                        where t.IsClass && !t.IsAbstract && t.IsSubclassOfRawGeneric(handlerType)
                        select t);

        foreach (var model in models)
        {
            Type? handler = null;
            Type? ihandler = null;
            Type? responseType = null;
            Type? preProcessType = null;
            Type? validatorType = null;
            Type? validatorType2 = null;


            var attribute = model.GetCustomAttribute<ModelAttribute>(false);

            if (attribute != null)
            {
                handler = handlerType.MakeGenericType(model, attribute.Response);

                Type makeRequestType = requestType.MakeGenericType(attribute.Response);

                if (handlerType.Name.Contains("ById"))
                {
                    responseType = attribute.Response;
                    validatorType = typeof(IValidator<>).MakeGenericType(makeRequestType);
                    validatorType2 = typeof(PELSATRA.Nucleus.Features.Generic.Queries.Validators.GetByIdValidator<>).MakeGenericType(attribute.Response);
                }
                else
                {
                    if (handlerType.Name.Contains("Pagination"))
                    {
                        validatorType = typeof(IValidator<>).MakeGenericType(makeRequestType);
                        validatorType2 = typeof(PELSATRA.Nucleus.Features.Generic.Queries.Validators.GetWithPaginationValidator<>).MakeGenericType(attribute.Response);
                    }
                    responseType = typeof(IEnumerable<>).MakeGenericType(attribute.Response);
                }

                Type responseType2 = typeof(IServiceResponse<>).MakeGenericType(responseType);


                ihandler = typeof(IRequestHandler<,>).MakeGenericType(requestType.MakeGenericType(attribute.Response), responseType2);

                bool add = !handlers.Any(h => h.IsSubclassOf(handler));
                if (add)
                {
                    services.AddScoped(ihandler, handler);
                }

                // custom pre processors
                foreach (var type in preProcessTypes)
                {
                    var qweqwew = type.MakeGenericType(model, attribute.Response);

                    Type preProcHandler = typeof(IRequestPreProcessor<>).MakeGenericType(requestType.MakeGenericType(attribute.Response));

                    services.AddScoped(preProcHandler, qweqwew);
                }
            }


            handler = handlerType.MakeGenericType(model, model);

            responseType = handlerType.Name.Contains("ById") ? model : typeof(IEnumerable<>).MakeGenericType(model);

            Type responseType3 = typeof(IServiceResponse<>).MakeGenericType(responseType);
            ihandler = typeof(IRequestHandler<,>).MakeGenericType(requestType.MakeGenericType(model), responseType3);

            if (!handlers.Any(h => h.IsSubclassOf(handler)))
            {
                services.AddScoped(ihandler, handler);
            }

            // custom pre processors
            foreach (var type in preProcessTypes)
            {
                var bla = type.MakeGenericType(model, model);

                Type preProcHandler = typeof(IRequestPreProcessor<>).MakeGenericType(requestType.MakeGenericType(model));

                services.AddScoped(preProcHandler, bla);
            }


            if (validatorType != null && validatorType2 != null)
            {
                services.AddScoped(validatorType, validatorType2);
            }


        }
    }

    #endregion

    #region Model Service

    private static IServiceCollection AddModelServices(this IServiceCollection services)
    {
        services.AddScoped(typeof(IModelService<>), typeof(ModelService<>));

        var modelServices = (from t in (Assembly.GetExecutingAssembly())?.GetTypes()
                             where t.IsClass && !t.IsAbstract && (from i in t.GetInterfaces()
                                                                  where i.IsSubclassOfRawGeneric(typeof(IModelService<>))
                                                                  select i).Any()
                             where !t.Name.Contains("Model", StringComparison.OrdinalIgnoreCase)
                             where !t.ContainsGenericParameters
                             select t);
        if (modelServices != null)
        {
            foreach (var modelService in modelServices)
            {
                var iface1 = modelService.GetInterfaces().FirstOrDefault(i => i.Name.Contains("I" + modelService.Name));
                if (iface1 != null)
                {
                    services.AddScoped(iface1, modelService);
                }

                var iface = modelService.GetInterfaces().FirstOrDefault(i => i.IsSubclassOfRawGeneric(typeof(IModelService<>)));
                if (iface != null)
                {
                    services.AddScoped(iface, modelService);
                }
            }
        }

        return services;
    }


    #endregion

    #region Validators

    private static IServiceCollection AddValidators(this IServiceCollection services)
    {
        services.AddValidatorsFromAssembly(Assembly.GetExecutingAssembly(), ServiceLifetime.Scoped, null, true);
        return services;
    }

    #endregion
}

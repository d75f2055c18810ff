// Stand-in for the GraphQL API that the library's GraphQL client calls: named counters held in
// memory, executed by GraphQL.NET, answering 401 unless X-Api-Key is the key it was started with.
using System.Collections.Concurrent;
using System.Collections.Generic;
using GraphQL;
using GraphQL.Types;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GraphQLServer;

/// <summary>
/// Serves the schema at /graphql on the address given with --urls; the key is the ApiKey setting.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var apiKey = builder.Configuration["ApiKey"];
        builder.Services.AddGraphQL(graphQL => graphQL.AddSchema(CreateSchema()).AddSystemTextJson());

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["X-Api-Key"] != apiKey)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        app.UseGraphQL("/graphql");
        app.Run();
    }

    /// <summary>
    /// <c>counter(name)</c> reads a counter; <c>increment(name, by)</c> adds to it and returns the new value.
    /// </summary>
    private static Schema CreateSchema()
    {
        var counters = new ConcurrentDictionary<string, int>();
        var query = new ObjectGraphType { Name = "Query" };
        query.Field<NonNullGraphType<IntGraphType>>("counter")
            .Argument<NonNullGraphType<StringGraphType>>("name")
            .Resolve(context => counters.GetValueOrDefault(context.GetArgument<string>("name")));
        var mutation = new ObjectGraphType { Name = "Mutation" };
        mutation.Field<NonNullGraphType<IntGraphType>>("increment")
            .Argument<NonNullGraphType<StringGraphType>>("name")
            .Argument<NonNullGraphType<IntGraphType>>("by")
            .Resolve(context =>
            {
                var by = context.GetArgument<int>("by");
                return counters.AddOrUpdate(context.GetArgument<string>("name"), by, (_, value) => value + by);
            });
        return new Schema { Query = query, Mutation = mutation };
    }
}

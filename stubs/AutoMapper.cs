// Stand-in for AutoMapper's old static API (Mapper.CreateMap and Mapper.Map), which the served
// AutoMapper versions no longer have. It maps by property name only: each readable property of the
// source goes into the writable property of the same name and type on a new destination.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace AutoMapper
{
    public static class Mapper
    {
        static readonly ConcurrentDictionary<(Type, Type), (PropertyInfo Source, PropertyInfo Destination)[]> Maps =
            new ConcurrentDictionary<(Type, Type), (PropertyInfo, PropertyInfo)[]>();

        public static void CreateMap<TSource, TDestination>()
        {
            Maps[(typeof(TSource), typeof(TDestination))] = (
                from destination in typeof(TDestination).GetProperties()
                let source = typeof(TSource).GetProperty(destination.Name)
                where destination.CanWrite && source != null && source.CanRead && destination.PropertyType.IsAssignableFrom(source.PropertyType)
                select (source, destination)).ToArray();
        }

        public static TDestination Map<TSource, TDestination>(TSource source)
        {
            if (!Maps.TryGetValue((typeof(TSource), typeof(TDestination)), out var pairs))
            {
                throw new InvalidOperationException("Missing map from " + typeof(TSource).Name + " to " + typeof(TDestination).Name + ": call CreateMap first.");
            }
            var destination = Activator.CreateInstance<TDestination>();
            foreach (var pair in pairs)
            {
                pair.Destination.SetValue(destination, pair.Source.GetValue(source));
            }
            return destination;
        }
    }
}

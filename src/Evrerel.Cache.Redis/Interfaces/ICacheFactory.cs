/*
 * Hands out a cache service for each named group of keys.
 */
namespace Evrerel.Interfaces;

public interface ICacheFactory
{
    ICacheService GetCache(string groupName);
}

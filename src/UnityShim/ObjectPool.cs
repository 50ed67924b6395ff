/*
 * Keeps a lock-guarded stack of reusable T instances. GetObject pops the most recently returned
 * item, or makes a new one when the stack is empty, and ReturnObject pushes an item back. The
 * constructor pre-creates initialCount items.
 */
using System;
using System.Collections.Generic;

// Generic Object Pool


public class ObjectPool<T> where T : class, new()
{
	List<T> pool;
	
	readonly object _poolLock = new object();
	
	public int Count
	{
		get
		{
			lock (_poolLock) 
			{
				return pool.Count;	
			}
		}	
	}
	
	public ObjectPool(int initialCapacity, int initialCount)
	{
		pool = new List<T>(initialCapacity);
		for (int i = 0; i < initialCount; ++i)
		{
			pool.Add(new T());
		}
	}
	
	
	// returns an object from the pool
	public T GetObject()
	{
		lock (_poolLock) 
		{
			if (pool.Count == 0)
			{
				return new T();
			}
			
			T obj = pool[pool.Count - 1];
			pool.RemoveAt(pool.Count - 1);
			
			return obj;	
		}
	}
	
	public void ReturnObject(T item)
	{
		if (item == null) 
		{
			throw new ArgumentNullException("item");
		}		
		
		lock (_poolLock) 
		{
			// Contains is a linear scan, so each return costs O(n). A second return of the same
			// item throws, so the item is not handed out twice.
			if (!pool.Contains(item))
			{
				pool.Add(item);
			}
			else
			{
				throw new InvalidOperationException("The pool already contains this item.");	
			}
		}
	}
	
	public void DisposeAllObjects()
	{
	    if ( typeof(IDisposable).IsAssignableFrom(typeof(T)) )
		{
			lock (_poolLock) 
			{
				foreach (T o in pool)
				{
					(o as IDisposable).Dispose();	
				}
			}
		}
	}
}

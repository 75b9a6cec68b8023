/*
 * Exposes two events of a COM source as .NET events by subscribing one sink helper per handler to
 * the source's connection point. The connection point is looked up lazily on the first add,
 * through a weak reference to the source, and is kept until the last helper is removed or Dispose
 * runs. All adds, removes and cleanup lock on the instance and share the helper list and
 * connection point, which are set and cleared together. Each helper keeps the cookie from its own
 * Advise call, which the remove and cleanup paths pass back to Unadvise.
 */
using System;
using System.Threading;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace VideoOS.RemoteViewer.AudioPlayerActiveXDotNet
{
   /// <summary>
   /// Event Source Class implementing connectable object (also known as, server-side) COM (ActiveX) events
   ///</summary> 
   sealed class IAudioPlayerActiveXEvents_EventProvider: IAudioPlayerActiveXEvents_Event, IDisposable 
   {
      /// <summary>
      /// Runs the same unadvise-and-release cleanup as Finalize, then tells the garbage collector
      /// not to run a finalizer for this object.
      /// </summary>
      public void Dispose()
      {
         Finalize();
         GC.SuppressFinalize(this);
      }
   
      /// <summary>
      /// Runs with the lock held, and only when the connection point is null; it finds the
      /// connection point by the events interface GUID and creates an empty helper list, so the
      /// list exists exactly while the point does.
      /// </summary>
      private void Init()
      {
         Guid guid = typeof(IAudioPlayerActiveXEvents).GUID;
         // notice this can throw if the source does not support this event interface or connection points in general, the caller is responsible for handling the exception
         IConnectionPointContainer pCPC = (IConnectionPointContainer)m_wkConnectionPointContainer.Target;
         pCPC.FindConnectionPoint(ref guid, out m_ConnectionPoint);
   
         m_aEventSinkHelpers = new ArrayList();
      }
   
   
      public void add_OnConnectionAttemptCompleted(
         IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler    value)
      {
         IAudioPlayerActiveXEvents_SinkHelper   pSinkHelper;
         bool        lockTaken = false;
         try 
         { 
            // Passing lockTaken by ref lets the finally block call Exit only if the monitor was
            // actually entered.
            Monitor.Enter(this, ref lockTaken); 
            // True on the first subscription, after the last handler was removed, or after
            // Dispose, so the connection point is looked up again.
            if (m_ConnectionPoint == null)
               Init();
            pSinkHelper = new IAudioPlayerActiveXEvents_SinkHelper();
            // Advise hands the helper to the COM source and returns a cookie identifying this one
            // subscription; it is written straight into the helper so remove can Unadvise it
            // later.
            m_ConnectionPoint.Advise(pSinkHelper, out pSinkHelper.m_dwCookie);
            // Only the completed-attempt delegate field is set here, and that is the field
            // remove_OnConnectionAttemptCompleted matches on.
            pSinkHelper.m_OnConnectionAttemptCompletedDelegate = value; 
            m_aEventSinkHelpers.Add(pSinkHelper);
         }
         finally 
         {
            if (lockTaken)
               Monitor.Exit(this);
         }
      }
   
      public void remove_OnConnectionAttemptCompleted(
         IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler    value)
      {   
         int      nCount;
         bool     lockTaken = false;
         try 
         { 
            Monitor.Enter(this, ref lockTaken); 
            // A null list means nothing is subscribed, so removing an unknown or already removed
            // handler does nothing.
            if (null != m_aEventSinkHelpers)
            {
               nCount = m_aEventSinkHelpers.Count;
               // Only the first helper whose delegate equals value is removed; a handler added
               // twice needs two removes to drop both subscriptions.
               for (int i = 0; i < nCount; i++)
               {
               IAudioPlayerActiveXEvents_SinkHelper mySinkHelper; 
                  mySinkHelper = (IAudioPlayerActiveXEvents_SinkHelper) m_aEventSinkHelpers[i];
                  if (null != mySinkHelper.m_OnConnectionAttemptCompletedDelegate && 
                     mySinkHelper.m_OnConnectionAttemptCompletedDelegate.Equals(value))
                  {
                     m_aEventSinkHelpers.RemoveAt(i);
                     m_ConnectionPoint.Unadvise(mySinkHelper.m_dwCookie);
                     // nCount is the count before RemoveAt, so nCount <= 1 means the list is now
                     // empty: with one helper, nCount is 1, the point is released and both fields
                     // become null, so the next add calls Init.
                     if (nCount <= 1)
                     {
                        Marshal.ReleaseComObject(m_ConnectionPoint);
                        m_ConnectionPoint = null;
                        m_aEventSinkHelpers = null;
                     }
                     // Stops after one match, which also keeps the loop from indexing past the
                     // list that RemoveAt just shortened.
                     break;
                  }
               }
            }
         }
         finally 
         {
            if (lockTaken)
               Monitor.Exit(this);
         }
      }
      
      public void add_OnConnectionLost(
         IAudioPlayerActiveXEvents_OnConnectionLostEventHandler    value)
      {
         IAudioPlayerActiveXEvents_SinkHelper   pSinkHelper;
         bool        lockTaken = false;
         try 
         { 
            Monitor.Enter(this, ref lockTaken); 
            if (m_ConnectionPoint == null)
               Init();
            pSinkHelper = new IAudioPlayerActiveXEvents_SinkHelper();
            m_ConnectionPoint.Advise(pSinkHelper, out pSinkHelper.m_dwCookie);
            // Same steps as the completed-attempt add, but only the lost-connection delegate is
            // set.
            pSinkHelper.m_OnConnectionLostDelegate = value; 
            m_aEventSinkHelpers.Add(pSinkHelper);
         }
         finally 
         {
            if (lockTaken)
               Monitor.Exit(this);
         }
      }
   
      public void remove_OnConnectionLost(
         IAudioPlayerActiveXEvents_OnConnectionLostEventHandler    value)
      {   
         int      nCount;
         bool     lockTaken = false;
         try 
         { 
            Monitor.Enter(this, ref lockTaken); 
            if (null != m_aEventSinkHelpers)
            {
               nCount = m_aEventSinkHelpers.Count;
               for (int i = 0; i < nCount; i++)
               {
               IAudioPlayerActiveXEvents_SinkHelper mySinkHelper; 
                  mySinkHelper = (IAudioPlayerActiveXEvents_SinkHelper) m_aEventSinkHelpers[i];
                  // Matches only on the lost-connection delegate, so a helper added for the other
                  // event is passed over here.
                  if (null != mySinkHelper.m_OnConnectionLostDelegate && 
                     mySinkHelper.m_OnConnectionLostDelegate.Equals(value))
                  {
                     m_aEventSinkHelpers.RemoveAt(i);
                     m_ConnectionPoint.Unadvise(mySinkHelper.m_dwCookie);
                     if (nCount <= 1)
                     {
                        Marshal.ReleaseComObject(m_ConnectionPoint);
                        m_ConnectionPoint = null;
                        m_aEventSinkHelpers = null;
                     }
                     break;
                  }
               }
            }
         }
         finally 
         {
            if (lockTaken)
               Monitor.Exit(this);
         }
      }
      
      /// <summary>
      /// The explicit interface events forward to the public add and remove methods, so subscribing
      /// through the interface goes through the same locking.
      /// </summary>
      event IAudioPlayerActiveXEvents_OnConnectionAttemptCompletedEventHandler IAudioPlayerActiveXEvents_Event.OnConnectionAttemptCompleted
      {
         add { add_OnConnectionAttemptCompleted(value); }
         remove { remove_OnConnectionAttemptCompleted(value); }
      }

      event IAudioPlayerActiveXEvents_OnConnectionLostEventHandler IAudioPlayerActiveXEvents_Event.OnConnectionLost
      {
         add { add_OnConnectionLost(value); }
         remove { remove_OnConnectionLost(value); }
      }

      /// <summary>
      /// Clean-up for Dispose: unadvises every sink helper still in the list and releases the
      /// connection point, so the next add runs Init again.
      /// </summary>
      public void Finalize()
      {
         bool     lockTaken = false;
         try 
         { 
            Monitor.Enter(this, ref lockTaken); 
            if (null != m_ConnectionPoint)
            {
               // Unadvises every remaining helper of either event before the connection point
               // itself is released.
               foreach (IAudioPlayerActiveXEvents_SinkHelper mySinkHelper in m_aEventSinkHelpers)
                  m_ConnectionPoint.Unadvise(mySinkHelper.m_dwCookie);
               Marshal.ReleaseComObject(m_ConnectionPoint);
               m_ConnectionPoint = null;
               m_aEventSinkHelpers = null;
            }
         }
         finally 
         {
            if (lockTaken)
               Monitor.Exit(this);
         }
      }
      
      public IAudioPlayerActiveXEvents_EventProvider(Object rbObjectWithEvents)
      {
         // Only a weak reference is kept, so this provider does not hold the source alive; the
         // cast throws at construction if a non-null object is not a connection point container.
         m_wkConnectionPointContainer = new WeakReference((IConnectionPointContainer)rbObjectWithEvents, false);
      }
      
      WeakReference     m_wkConnectionPointContainer;
      private ArrayList        m_aEventSinkHelpers;
      private IConnectionPoint  m_ConnectionPoint;
   };
}

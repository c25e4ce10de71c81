/*
 * Fires an action with the new value whenever the `when` equation's value differs from the last
 * value it saw.
 */
using Zendazo.Runtime ;
using Zendazo ;

namespace QuameRio
{
	// <trigger when="{...}" action="..."/> inside a widget: runs the action each time the equation's value changes.
	[ZendazoObject ( "trigger" )]
	public class Trigger
	{
		private IEquation _when ;
		private object _last ;

		[ZendazoConstructor]
		public Trigger ( )
		{
		}

		[ZendazoProperty ( "when" , Required = true )]
		public IEquation When
		{
			set
			{
				// Disconnects the previous equation so that reassigning When leaves only one
				// listener.
				if ( _when != null )
				{
					_when.Disconnect ( evc ) ;
				}
				_when = value ;
				// Seeds _last with the current value, so connecting does not fire the action by
				// itself.
				_last = _when.GetObjectValue ( ) ;
				_when.Connect ( evc ) ;
			}
		}

		[ZendazoProperty ( "action" , Required = true )]
		public IAction Action { get ; set ; }

		private void evc ( IEquation eq )
		{
			object v = eq.GetObjectValue ( ) ;
			if ( ZendazoDataObject.ReferenceOrPrimitiveEquals ( v , _last ) )
			{
				return ;
			}
			_last = v ;
			if ( Action != null )
			{
				IRunnableScope scope = Action.CreateScope ( ) ;
				scope.Set ( "value" , v ) ;
				scope.Run ( ) ;
			}
		}
	}
}

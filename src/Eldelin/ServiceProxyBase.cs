/*
 * Client for a JSON web service under one base URL. Each call takes an endpoint and a flat
 * name/value parameter array, sent as a query string for GET or a form-encoded body for POST, and
 * the raw layer decodes the reply into a JDictionary. The typed overloads read the reply's
 * "status" field, call result_parser only on "Success", and report other statuses through the
 * overridable OnErrorStatus. Transport and parse failures also reach the caller's callback as a
 * Result.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Base;
using Eldelin.JSONExtensions;

namespace Eldelin {
	public class ServiceProxyBase {
		private readonly string _baseurl;
		private readonly string _servicename;
		private readonly string _useragent;

		public ServiceProxyBase( string servicename, string baseurl, string useragent ) {
			_servicename = servicename;
			// Trailing slashes are stripped so that joining with "/" + endpoint gives one
			// separator; e.g. base "api/v1/" plus endpoint "users" gives "api/v1/users".
			_baseurl     = baseurl.TrimEnd( '/' );
			_useragent   = useragent;
		}

		protected void GET( string endpoint, object[] ps, ResultCallback<JDictionary> cb_result ) {
			var qs  = _MakeQueryString( ps );
			// An empty parameter list produces no "?".
			var url = _baseurl + "/" + endpoint + ( qs == "" ? "" : "?" + qs );

			Log.WriteTrace( "[{0}] GET {1}", _servicename, url );
			// A reply whose status field is present and not "Success" triggers OnErrorStatus here;
			// the callback still receives the decoded reply.
			HttpClient.GET( url, _ParseJSON, result => {
				if( result.IsSuccess ) {
					var optstatus =  result.Value.GetOptString("status");
					if( optstatus != null && optstatus != "Success" )
						OnErrorStatus( optstatus );
				}
				cb_result(result);
			}, null, _useragent );
		}

		protected void POST( string endpoint, object[] ps, ResultCallback<JDictionary> cb_result ) {
			var url = _baseurl + "/" + endpoint;
			var b   = _MakeQueryString( ps );

			Log.WriteTrace( "[{0}] POST {1}", _servicename, url );
			// The body is built a second time in log form, so a "password" value is masked in the
			// trace but sent as is.
			Log.WriteTrace( "[{0}] BODY {1}", _servicename, _MakeQueryString( ps, true ) );

			HttpClient.POST( url, ByteBuffer.Get( Encoding.UTF8.GetBytes( b ) ), _ParseJSON, result => {
				if( result.IsSuccess ) {
					var optstatus = result.Value.GetOptString( "status" );
					if( optstatus != null && optstatus != "Success" )
						OnErrorStatus( optstatus );
				}
				cb_result( result );
			}, null, "application/x-www-form-urlencoded", _useragent );
		}

		/// <summary>
		/// For a non-success status, OnErrorStatus runs in the raw GET callback and again here with
		/// a Status object. Any exception from reading the status or from result_parser becomes
		/// InvalidRemoteData.
		/// </summary>
		protected void GET<T>( string endpoint, object[] ps, Func<JDictionary,T> result_parser, ResultCallback<T> cb_result ) {
			GET( endpoint, ps, result => {
				Result<T> retval;
				if( result.IsSuccess ) {
					try {
						var status = result.Value.GetString( "status" );
						if( status == "Success" )
							retval = result_parser( result.Value );
						else {
							OnErrorStatus( new Status( status ) );
							retval = new Result<T>( new Status( status ) );
						}
					} catch( Exception e ) {
						Debug.WriteWarning( "[{0}] INVALID REMOTE DATA: {1}", _servicename, e );
						retval = new Result<T>( Status.InvalidRemoteData, e.ToString() );
					}
					cb_result( retval );
				} else
					cb_result( new Result<T>( result ) );
			} );
		}

		/// <summary>
		/// Same status handling as GET&lt;T&gt;, over the POST transport.
		/// </summary>
		protected void POST<T>( string endpoint, object[] ps, Func<JDictionary,T> result_parser, ResultCallback<T> cb_result ) {
			POST( endpoint, ps, result => {
				Result<T> retval;
				if( result.IsSuccess ) {
					try {
						var status = result.Value.GetString( "status" );
						if( status == "Success" )
							retval = result_parser( result.Value );
						else {
							OnErrorStatus( new Status( status ) );
							retval = new Result<T>( new Status( status ) );
						}
					} catch( Exception e ) {
						Debug.WriteWarning( "[{0}] INVALID REMOTE DATA: {1}", _servicename, e );
						retval = new Result<T>( Status.InvalidRemoteData, e.ToString() );
					}
					cb_result( retval );
				} else
					cb_result( new Result<T>( result ) );
			} );
		}

		/// <summary>
		/// Untyped variant: the reply's status becomes the Result, and no value is parsed.
		/// </summary>
		protected void GET( string endpoint, object[] ps, ResultCallback cb_result ) {
			GET( endpoint, ps, result => {
				if( result.IsSuccess ) {
					Result retval;
					try {
						var status = result.Value.GetString( "status" );
						retval = new Result( new Status( status ) );

						if( status != Status.Success )
							OnErrorStatus( status );
					} catch( Exception e ) {
						retval = new Result( Status.InvalidRemoteData, e.ToString() );
					}
					cb_result( retval );
				} else
					cb_result( new Result( result ) );
			} );
		}

		/// <summary>
		/// POST counterpart of the untyped GET above.
		/// </summary>
		protected void POST( string endpoint, object[] ps, ResultCallback cb_result ) {
			POST( endpoint, ps, result => {
				if( result.IsSuccess ) {
					Result retval;
					try {
						var status = result.Value.GetString( "status" );
						retval = new Result( new Status( status ) );

						if( status != Status.Success )
							OnErrorStatus( status );
					} catch( Exception e ) {
						retval = new Result( Status.InvalidRemoteData, e.ToString() );
					}
					cb_result( retval );
				} else
					cb_result( new Result( result ) );
			} );
		}

		/// <summary>
		/// The default does nothing; subclasses may override it to react to non-success statuses.
		/// </summary>
		protected virtual void OnErrorStatus( Status status ) {}

		/// <summary>
		/// Decodes the whole buffer as UTF-8; a reply whose top level is not a JSON object fails
		/// the cast and becomes InvalidRemoteData, like any decode error.
		/// </summary>
		private Result<JDictionary> _ParseJSON( ByteBuffer bs ) {
			try {
				var s = Encoding.UTF8.GetString( bs.Data, 0, bs.Length );
				Debug.WriteTrace( "[{0}] GOT {1}", _servicename, s );
				return new Result<JDictionary>( (JDictionary)JSON.JsonDecode( s ) );
			} catch( Exception e ) {
				Debug.WriteWarning( "[{0}] ERROR PARSING JSON: {1}", _servicename, e );
				return new Result<JDictionary>( Status.InvalidRemoteData, e.ToString() );
			}
		}

		/// <summary>
		/// Returns a new empty array on each access.
		/// </summary>
		protected object[] EmptyParams { get { return new object[0]; } }

		protected object[] Params( params object[] ps ) {
			return ps;
		}

		/// <summary>
		/// ps alternates names and values; e.g. Params("q","x","ids",new[]{1,2}) yields q=x,
		/// ids[]=1 and ids[]=2 joined by &amp;, with each name and value passed through
		/// Utils.UrlEncode. A null value skips its pair, and strings are not expanded as sequences
		/// even though they are enumerable.
		/// </summary>
		protected string _MakeQueryString( object[] ps, bool forlog = false ) {
			if( ps.Length == 0 ) return "";
			if( ps.Length % 2 == 1 ) throw new ArgumentException( "parameter list must have even length" );

			var first = true;
			var sb    = new StringBuilder();
			Action<string, object> add = (name, value) => {
				if( first ) first = false;
				else        sb.Append( '&' );
				sb.Append( Utils.UrlEncode( name ) );
				sb.Append( '=' );
				// Do not log passwords in plaintext, especially into a file.
				if( name == "password" && forlog ) {
					sb.Append( "<<<PASSWORD>>>" );
					return;
				}
				sb.Append( Utils.UrlEncode( value.ToString() ) );
			};

			for( var n = 0; n < ps.Length; n += 2 ) {
				var name  = ps[n] as string ;
				var value = ps[n+1];
				if( name == null )
					throw new ArgumentException( "parameter name must be a non-null string" );
				if (value == null)
					continue; // special case, means 'do nothing'
				if( !(value is string) && value is IEnumerable ) {
					var name2 = name + "[]";
					foreach( var el in (IEnumerable)value ) {
						add( name2, el );
					}
				} else {
					add( name, value );
				}
			}
			return sb.ToString();
		}
	}
}

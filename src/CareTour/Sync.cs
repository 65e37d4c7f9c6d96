/*
 * Synchronizes the local SQLite care-tour database with a sync server over HTTPS, either as a full
 * sync started by the user or as a periodic background auto-sync. DoSync locks the database and
 * uploads a cleaned, compressed copy. It then downloads a replacement, swaps the database files,
 * refreshes care documentation and optionally fetches an app update. Both flows use the same
 * handshake: resolve a session URL from a redirect, send hello to get a challenge, log in with the
 * MD5 of secret plus challenge, send device info, do the work, then send bye. Two static fields
 * coordinate the flows: the cancel flag, set by Cancel and thrown on by CheckCancel, and
 * NextAutoSync. NextAutoSync both schedules auto-sync and stops it: DateTime.MaxValue means
 * stopped, CheckStop throws on it, and DoSync restores the previous value in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;

using CareTour.Data;

using static CareTour.Data.Database;



namespace CareTour
{
	/// <summary>
	/// All state is static, so every caller in the process shares one cancel flag, one auto-sync
	/// schedule and one running flag.
	/// </summary>
	public static class Sync
	{
		// Constants

		public static readonly String UPDATE = "UPDATE";

		/// <summary>
		/// Protocol version segment sent in the hello URL.
		/// </summary>
		private static readonly String VERSION = "cts3.0";

		/// <summary>
		/// Login method segment used when no mandant is configured; DoSync also tests the method
		/// prefix against it to skip the dataset upload for PIN logins.
		/// </summary>
		private static readonly String PIN = "pin";

		/// <summary>
		/// Prefix of the mandant login segment, which has the form mandant/{Database}:{MandantID}.
		/// </summary>
		private static readonly String MANDANT = "mandant";



		// Fields

		private static Boolean cancel = false;

		/// <summary>
		/// Cache for IsAutoSyncPossible; null means the Queue table has not been checked yet.
		/// DoSync resets it after swapping databases, because the new file may differ.
		/// </summary>
		private static Boolean? m_IsAutoSyncPossible = null;



		// Parameters

		public static Boolean IsAutoSyncRunning { get; private set; } = false;

		/// <summary>
		/// The timer starts an auto-sync once the current time passes this value; DateTime.MaxValue
		/// means auto-sync is stopped, and CheckStop aborts a running one on that value.
		/// </summary>
		public static DateTime NextAutoSync { get; private set; } = DateTime.MaxValue;



		// Methods

		public static void Cancel()
		{
			// Only sets the flag; a running DoSync stops at its next CheckCancel by throwing.
			// DoSync clears the flag when it starts, so a Cancel issued before a sync begins has
			// no effect.
			cancel = true;
		}

		/// <summary>
		/// Accepts a server certificate if its thumbprint matches the pinned constant, even when
		/// policy errors occurred. Otherwise it accepts only when there are no policy errors, the
		/// requested host equals the certificate's DNS name, and that name equals Common.WEBSITE.
		/// The host comes from a WebRequest sender or from a string sender. Any exception, or any
		/// other certificate type, yields false.
		/// </summary>
		public static Boolean CertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			try
			{
				if (certificate is X509Certificate2 cert2)
				{
					if (String.Equals(cert2.Thumbprint, Common.CERTIFICATE_THUMBPRINT_SYVANO, StringComparison.InvariantCultureIgnoreCase))
						return true;

					if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
					{
						// A sender that is neither a WebRequest nor a string gives a null host,
						// which never equals the DNS name, so the method falls through to false.
						String url = (sender is WebRequest web) ? web.RequestUri.Host : (sender as String);
						String dns = cert2.GetNameInfo(X509NameType.DnsName, false);
						if (String.Equals(url, dns, StringComparison.InvariantCultureIgnoreCase))
							return String.Equals(dns, Common.WEBSITE, StringComparison.InvariantCultureIgnoreCase);
					}
				}
			}
			catch { }

			return false;
		}

		/// <summary>
		/// With the pattern retry++ &lt; MAX_RETRY the loops below run at most five times, for
		/// retry values 0 through 4.
		/// </summary>
		private const Int32 MAX_RETRY = 5;

		/// <summary>
		/// Returns true only when the whole sequence completes; every failure path reports its text
		/// through reportProgressLog and returns false. The callback's Boolean is true for progress
		/// lines and false for transient status text such as countdowns.
		/// </summary>
		public static async Task<Boolean> DoSync(Xamarin.Forms.VisualElement source, Action<String,Boolean> reportProgressLog)
		{
			Action<String> reportProgress = (progress) => { reportProgressLog?.Invoke(progress, true); };
			Action<String> reportStatus = (status) => { reportProgressLog?.Invoke(status, false); };
			// Captured before StopAutoSync overwrites NextAutoSync with MaxValue, so the finally
			// block can restore the auto-sync schedule whatever the outcome.
			DateTime nextAutoSync = NextAutoSync;

			try
			{
				// Read options

				cancel = false;

				reportProgress("Optionen lesen");

				Options options = Database.Default.Options;
				Boolean disableWiFi = false;

				// Blocks new auto-sync runs and makes a running one throw at its next CheckStop.
				// It then waits until that run has cleared IsAutoSyncRunning, so the two flows
				// never use the database at the same time.
				await StopAutoSync();

				int retry = 0;

				// Up to five rounds: each round switches WiFi on if it is disabled, then polls for
				// a connection every 250 ms for up to 10 seconds. disableWiFi records that this
				// sync switched WiFi on, so it can be switched off again near the end.
				if (options.AutoEnableWiFi)
					while (!PlatformService.IsWifiConnected() && (retry++ < MAX_RETRY))
					{
						if (!PlatformService.IsWifiEnabled())
						{
							CheckCancel();
							reportProgress("WLAN-Verbindung einschalten");
							PlatformService.EnableWiFi();
							disableWiFi = true;
						}

						DateTime timeout = DateTime.Now.AddSeconds(10);
						while (!PlatformService.IsWifiConnected() && (timeout > DateTime.Now))
						{
							CheckCancel();
							// Seconds is the seconds component of the remaining TimeSpan, so 9.7
							// seconds left is shown as 9.
							int sec = timeout.Subtract(DateTime.Now).Seconds;
							reportStatus($"Warten auf WLAN-Verbindung {sec} ...");
							await Task.Delay(250);
						}
					}

				// Helper methods report errors through addMessage instead of throwing; on failure
				// the collected texts are joined by newlines and reported as one progress entry.
				List<String> messages = new List<string>();
				Action<String> addMessage = (m) => messages.Add(m);

				CheckCancel();
				
				// prepare data for upload

				reportProgress("Daten für Upload vorbereiten");

				// PreparePdoku returns null when nothing is pending; if it adds a message, the
				// sync stops before the database is locked or copied.
				String pdokuJsonUpload = await PreparePdoku(addMessage);
				if (messages.Count > 0)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				// From here on the default database is locked and closed; the lock is released by
				// SwapDatabases or, on any exit, by the finally block.
				String uploadString = PrepareDatabaseForUpload(addMessage);

				String pdokuJsonDownload = null;

				
				// Read settings

				String server = AppSettings.Server;
				String port = AppSettings.Port;
				String pin = null;

				// Falls back to the deprecated host:port option. For example, a:443 gives server a
				// and port 443; a value without a colon leaves both settings as they were.
				if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(port))
				{
					#pragma warning disable 618
					String[] sp = options.ServerPort.Split(':');
					#pragma warning restore 618
					if (sp.Length > 1)
					{
						server = sp[0];
						port = sp[1];
					}
				}

				// The settings dialog is the last resort. A PIN entered there is kept, so the user
				// is not asked for it a second time below.
				if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(port))
				{
					pin = await Core.ShowSettings(source);
					server = AppSettings.Server;
					port = AppSettings.Port;
				}

				if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(port))
				{
					reportProgress("Server-Einstellung fehlt!");
					return false;
				}

				// With a configured database and mandant, the method segment carries both values
				// and the mandant GUID text is the secret. Otherwise the PIN method is used and
				// the user's PIN is the secret.
				String methode = PIN;
				String secret = "";
				if (!String.IsNullOrEmpty(options.Database) && (options.MandantID != Guid.Empty))
				{
					methode = $"{MANDANT}/{options.Database}:{options.MandantID}";
					secret = options.MandantID.ToString();
				}
				else
				{
					if (String.IsNullOrEmpty(pin))
					{
						reportProgress("PIN abfragen");
						pin = await Core.GetPin(source);
					}

					if (String.IsNullOrEmpty(pin))
					{
						reportProgress("PIN fehlt");
						return false;
					}

					secret = pin;
				}



				// Get redirect URL

				String baseUrl = null;
				String sessionUrl = null;
				Boolean success = false;

				CheckCancel();
				reportProgress("Server kontaktieren");

				// Each attempt tries the internal server first, then the public server.
				// GetRedirectLocationAsync yields the redirect target, or the base URL itself when
				// there is no redirect, so only an exception leaves sessionUrl empty.
				retry = 0;
				while (retry++ < MAX_RETRY)
				{
					if (!String.IsNullOrEmpty(options.InternalServer))
					{
						CheckCancel();
						baseUrl = $"https://{options.InternalServer}:{port}/CareTourSync/";
						sessionUrl = await GetRedirectLocationAsync(baseUrl, addMessage);
					}

					if (String.IsNullOrEmpty(sessionUrl))
					{
						CheckCancel();
						baseUrl = $"https://{server}:{port}/CareTourSync/";
						sessionUrl = await GetRedirectLocationAsync(baseUrl, addMessage);
					}

					if (String.IsNullOrEmpty(sessionUrl))
					{
						CheckCancel();
						// The failed attempt's errors are shown and then cleared, so each attempt
						// reports only its own errors. Because retry is already incremented, the
						// message after the first failure reads "2. Versuch".
						reportProgress(String.Join(Environment.NewLine, messages)); // display old error
						messages.Clear();
						reportProgress($"Server kontaktieren, {retry+1}. Versuch");
						await Task.Delay(250);
					}

					if (!String.IsNullOrEmpty(sessionUrl))
						break;
				}

				if (String.IsNullOrEmpty(sessionUrl))
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				CheckCancel();

				// Assumes sessionUrl ends with a slash, as the base URLs built above do. The hello
				// response, once it passes CheckResponse, is used as the login challenge.
				String hi = sessionUrl + "hello/" + VERSION + "/" + methode;

				string response = null;
				String ch = null;
				
				success = await DownloadAsync<String>(hi, (r) => response = r, addMessage);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}
				ch = response;
				// Login

				CheckCancel();
				reportProgress("Login beim Server");

				// Only the hash of the secret joined with the challenge goes into the URL, never
				// the secret itself, and each new challenge gives a different hash.
				String md = welsaFen.Security.Cryptography.MD5.GetHashString(secret + ch);
				success = await DownloadAsync<String>(sessionUrl + "login/" + md, (r) => response = r, addMessage);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				// The device text is Base64-encoded UTF-8 placed in the URL path. The response is
				// not checked, and any exception goes on to the outer catch.
				try
				{
					// send login info

					String login = PlatformService.DeviceInfo();
					String version = PlatformService.VersionName;
					if (!String.IsNullOrEmpty(version))
						login += "\r\nApkVersion: " + version;

					String build = BuildMetadata.BuildDate;
					if (!String.IsNullOrEmpty(build))
						login += "\r\nBuildDate: " + build;

					login = Convert.ToBase64String(Encoding.UTF8.GetBytes(login));

					CheckCancel();
					reportProgress("Anmeldedaten senden");

					await DownloadAsync<String>(sessionUrl + "info/device/" + login, (r) => response = r);
				}
				catch { throw; }

				// version

				CheckCancel();
				reportProgress("Version prüfen");

				// On success the response carries a version, optionally followed by # and the MD5
				// of the server's APK, and is parsed by CompareVersions.
				success = await DownloadAsync<String>(sessionUrl + "/apk/check/version", (r) => response = r, addMessage);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
				{
					reportProgress(response);
					return false;
				}

				CheckCancel();
				// Only decides whether an update is needed; the download is postponed until the
				// database work is finished.
				Boolean needUpdate = CompareVersions(response, out String serverHash);
				CheckCancel();



				// Upload

				if (!methode.StartsWith(PIN))
				{
					reportProgress("Daten hochladen");

					String uploadUrl = sessionUrl + "submit/dataset/sqlite";

					// The upload body is the Base64 text of the compressed, cleaned database copy
					// built by PrepareDatabaseForUpload.
					HttpContent content = new StringContent(uploadString);
					success = await UploadAsync<String>(uploadUrl, content, (r) => response = r, addMessage);
					if (success == false)
					{
						reportProgress(String.Join(Environment.NewLine, messages));
						return false;
					}

					if (CheckResponse(response, addMessage) == false)
					{
						reportProgress(String.Join(Environment.NewLine, messages));
						return false;
					}
				}



				// Upload Pdoku

				if (!String.IsNullOrEmpty(pdokuJsonUpload))
				{
					CheckCancel();

					String uploadUrl = sessionUrl + "submit/table/pdoku";

					HttpContent content = new StringContent(pdokuJsonUpload);
					success = await UploadAsync<String>(uploadUrl, content, (r) => response = r, addMessage);
					if (success == false)
					{
						reportProgress(String.Join(Environment.NewLine, messages));
						return false;
					}

					if (CheckResponse(response, addMessage) == false)
					{
						reportProgress(String.Join(Environment.NewLine, messages));
						return false;
					}
				}

				// Download

				CheckCancel();
				reportProgress("Daten abrufen");

				String downloadUrl = sessionUrl + "request/dataset/sqlite";

				success = await DownloadAsync<String>(downloadUrl, (r) => response = r, addMessage);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				// Writes the received database to the temp file, overwriting the upload copy. The
				// live database is replaced only after bye succeeds, so a failed session leaves it
				// unchanged.
				if (SaveDownloadAsDatabase(response, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				// Download Pdoku

				CheckCancel();

				downloadUrl = sessionUrl + "request/table/pdoku";

				// Held in memory until after the swap, because SavePdoku writes into
				// Database.Default, which must by then be the new database.
				success = await DownloadAsync<String>(downloadUrl, (s) => pdokuJsonDownload = s);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}



				// Close the session

				CheckCancel();
				reportProgress("Serververarbeitung");

				String byeUrl = sessionUrl + "bye";

				success = await DownloadAsync<String>(byeUrl, (r) => response = r, addMessage);
				if (success == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				reportProgress("Datenbank aktualisieren");
				
				// Closes the live database, backs it up, copies the received file over it and
				// unlocks it.
				if (SwapDatabases(addMessage) == false)
					return false;

				// The returned options message is shown as the last progress line of a successful
				// sync.
				String message = SaveSettings(options);

				// The new database may or may not contain a Queue table, so the cache is rebuilt
				// on its next read.
				m_IsAutoSyncPossible = null;



				// Pdoku into Datenbank

				if (!String.IsNullOrEmpty(pdokuJsonDownload))
				{
					reportProgress("Pflegedokumentationen aktualisieren");
					if (await SavePdoku(pdokuJsonDownload, addMessage) == false)
					{
						reportProgress(String.Join(Environment.NewLine, messages));
						return false;
					}
				}



				// Update

				if (needUpdate)
				{
					Boolean applyPatch = false;
					reportProgress("Update laden");

					Byte[] update = null;

					if (!String.IsNullOrEmpty(serverHash))
					{
						try
						{
							serverHash = serverHash.ToLowerInvariant();
							String localHash;
							using (Stream db = PlatformService.OpenFile(PlatformService.LocalPath, false))
							{
								localHash = welsaFen.Security.Cryptography.MD5.GetHashString(db);
								localHash = localHash.ToLowerInvariant();
							}
							
							String updateUrl = $"https://{Common.WEBSITE}/files/updates/caretour_{localHash}_{serverHash}.bsdiff";
							// Progress here is the raw percentage of the patch download.
							success = await DownloadAsync<Byte[]>(updateUrl, (b) => update = b, addMessage, (percent) => { reportStatus($"Update laden ({percent}%)..."); });
							if (success == true)
								applyPatch = true;
						}
						catch (Exception ex) { addMessage(ex.Message); }
					}

					if (!applyPatch)
					{
						String updateUrl = baseUrl + "apk/get/caretour.apk";
						// Fetched relative to the base URL with gzip and redirects allowed.
						// Displayed progress is percent × 4 / 9, capped at 100: 45 shows 20, and
						// 225 or more shows 100.
						success = await DownloadAsync<Byte[]>(updateUrl, (b) => update = b, addMessage, (percent) => { reportStatus($"Update laden ({(Int32)Math.Min(100, percent * 4M / 9M)}%)..."); }, gzip: true, allowRedirect: true);
					}

					// success reflects the last download attempted, so a failed patch followed by
					// a good full download counts as success.
					if (success == false)
						reportProgress(String.Join(Environment.NewLine, messages));
					else
					{
						reportProgress("Update speichern");
						// UPDATE is reported only when SaveUpdate wrote the file and, if a server
						// hash exists, the file's hash matched it.
						if (SaveUpdate(update, serverHash, applyPatch, addMessage))
							reportProgress(UPDATE);
					}
				}



				// Disable WiFi

				if (disableWiFi)
				{
					reportProgress("WLAN-Verbindung ausschalten");
					PlatformService.DisableWiFi();
				}

				reportProgress("Sync abgeschlossen");
				reportProgress(message);
			}
			catch (Exception ex)
			{
				// Cancellation reaches this point as the "Abgebrochen" exception thrown by
				// CheckCancel.
				reportProgress(ex.Message);
				return false;
			}
			finally
			{
				// unlock database

				Database.Default.Locked = false;

				// auto-sync goes on as scheduled before
				NextAutoSync = nextAutoSync;
			}

			return true;
		}



		/// <summary>
		/// Sends a GET with redirects disabled. A 301 yields the Location header; any other status,
		/// including error codes, returns the URL unchanged. Only exceptions such as network or TLS
		/// failures return null, after their message is added.
		/// </summary>
		private static async Task<String> GetRedirectLocationAsync(String url, Action<String> addMessage)
		{
			try
			{
				HttpClientHandler httpClientHandler = new HttpClientHandler() { AllowAutoRedirect = false, };
				HttpClient client = new HttpClient(httpClientHandler);
				HttpResponseMessage response = await client.GetAsync(url);
				if (response.StatusCode == HttpStatusCode.Moved)
				{
					Uri location = response.Headers.Location;
					url = location.OriginalString;
				}

				return url;
			}
			catch (Exception ex)
			{
				addMessage?.Invoke(ex.Message);
				return null;
			}
		}



		/// <summary>
		/// T must be string or byte[]; any other type throws NotImplementedException, which the
		/// catch turns into a message and false. A non-200 status reports the response body, or the
		/// status name if the body is empty, and returns false. On success the result is passed to
		/// setResponse and true is returned.
		/// </summary>
		private static async Task<bool> DownloadAsync<T>(String url, Action<T> setResponse, Action<String> addMessage = null, Action<Decimal> progress = null, Boolean gzip = false, Boolean allowRedirect = false)
		{
			if (setResponse == null)
				throw new ArgumentNullException(nameof(setResponse));

			// Replaced by a no-op so the code below can call it without null checks.
			if (addMessage == null)
				addMessage = (message) => { };

			try
			{
				// Download from http://stackoverflow.com/questions/10798543/how-do-you-download-a-file-via-http-request-in-xamarin-forms

				// Setting up the response...  
				int bufferSize = 8192;

				HttpClientHandler httpHandler = new HttpClientHandler();
				httpHandler.AllowAutoRedirect = allowRedirect;
				if (gzip)
					httpHandler.AutomaticDecompression = DecompressionMethods.GZip;
				HttpClient client = new HttpClient(httpHandler);
				if (gzip)
					client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

				// ResponseHeadersRead returns as soon as the headers arrive, so the body can be
				// streamed in chunks and reported as progress.
				using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
				{
					HttpContent content = response.Content;
					if (response.StatusCode != HttpStatusCode.OK)
					{
						String message = null;
						if (content != null)
						{
							try { message = await content.ReadAsStringAsync(); }
							catch { }
						}

						if (String.IsNullOrEmpty(message))
							message = response.StatusCode.ToString();

						addMessage(message);
						return false;
					}

					// A missing Content-Length counts as 0, which selects the single-read path
					// with no progress reports.
					long contentLength = content.Headers.ContentLength ?? 0;

					// downloads string 
					if (typeof(T) == typeof(String))
					{
						String s = null;
						// Progress is computed with integer division on Int64 before conversion to
						// Decimal. For example, 4096 of 10000 gives 40, and progress(100) follows
						// the loop. Characters are counted against the byte length here.
						if ((contentLength != 0) && (progress != null))
						{
							using (Stream download = await content.ReadAsStreamAsync()) // Read data into char buffer	
							using (StreamReader sr = new StreamReader(download))
							{

								StringBuilder sb = new StringBuilder();
								Char[] buffer = new Char[bufferSize];
								Int64 totalCharsRead = 0;

								while (true)
								{
									int charsRead = await sr.ReadAsync(buffer, 0, buffer.Length);
									if (charsRead == 0)
										break;

									sb.Append(buffer, 0, charsRead);
									totalCharsRead += charsRead;

									progress((100 * totalCharsRead) / contentLength);
								}
								s = sb.ToString();
								progress(100);
							}
						}
						else
							s = await content.ReadAsStringAsync();

						// A string already has the target type, so ChangeType yields it unchanged;
						// the cast to T is what the generic signature requires.
						T t = (T)Convert.ChangeType(s, typeof(T));
						setResponse(t);
						return true;
					}

					if (typeof(T) == typeof(byte[]))
					{
						byte[] bytes = null;
						if ((contentLength != 0) && (progress != null))
						{
							using (Stream download = await content.ReadAsStreamAsync())
							using (MemoryStream ms = new MemoryStream())
							{

								byte[] buffer = new byte[bufferSize];
								Int64 totalCharsRead = 0;

								while (true)
								{
									int bytesRead = await download.ReadAsync(buffer, 0, buffer.Length);
									if (bytesRead == 0)
										break;

									await ms.WriteAsync(buffer, 0, bytesRead);
									totalCharsRead += bytesRead;

									// Same integer arithmetic as the string path, counting bytes:
									// 8192 of 20000 reports 40.
									progress((100 * totalCharsRead) / contentLength);
								}

								bytes = ms.ToArray();
								progress(100);
							}
						}
						else
							bytes = await content.ReadAsByteArrayAsync();

						T t = (T)Convert.ChangeType(bytes, typeof(T));
						setResponse(t);
						return true;
					}

					throw new NotImplementedException("Type " + typeof(T).Name + " not implemented!");
				}
			}
			catch (Exception ex)
			{
				addMessage(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// POSTs the content with redirects disabled and handles errors like DownloadAsync. For a
		/// string or byte[] T it passes the response body to setResponse; any other T returns false
		/// without a message.
		/// </summary>
		private static async Task<bool> UploadAsync<T>(String url, HttpContent content, Action<T> setResponse, Action<String> addMessage, Boolean gzip = false)
		{
			if (setResponse == null)
				throw new ArgumentNullException(nameof(setResponse));

			if (addMessage == null)
				addMessage = (message) => { };

			// Download from http://stackoverflow.com/questions/10798543/how-do-you-download-a-file-via-http-request-in-xamarin-forms
			// Upload from http://stackoverflow.com/questions/24298095/uploading-file-to-php-script-in-c

			try
			{
				// Setup the response...  
				HttpClientHandler httpHandler = new HttpClientHandler();
				httpHandler.AllowAutoRedirect = false;
				if (gzip)
					httpHandler.AutomaticDecompression = DecompressionMethods.GZip;
				HttpClient client = new HttpClient(httpHandler);
				if (gzip)
					client.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));

				// Upload to Server

				HttpResponseMessage response = await client.PostAsync(url, content);

				// The parameter is reused to hold the response body.
				content = response.Content;
				if (response.StatusCode != HttpStatusCode.OK)
				{
					String message = null;
					if (content != null)
					{
						try { message = await content.ReadAsStringAsync(); }
						catch { }
					}

					if (String.IsNullOrEmpty(message))
						message = response.StatusCode.ToString();

					addMessage(message);
					return false;
				}

				// downloads string 
				if (typeof(T) == typeof(String))
				{
					T t = (T)Convert.ChangeType(await content.ReadAsStringAsync(), typeof(T));
					setResponse(t);
					return true;
				}

				if (typeof(T) == typeof(byte[]))
				{
					T t = (T)Convert.ChangeType(await content.ReadAsByteArrayAsync(), typeof(T));
					setResponse(t);
					return true;
				}
			}
			catch (Exception ex)
			{
				addMessage(ex.Message);
				return false;
			}

			return false;
		}

		/// <summary>
		/// Throws instead of returning so a single catch in DoSync handles cancellation from any
		/// depth; only DoSync calls it.
		/// </summary>
		private static void CheckCancel()
		{
			if (cancel)
				throw new Exception("Abgebrochen");
		}

		/// <summary>
		/// Empty or null input adds "Keine Antwort!" and fails. Input starting with abort: or
		/// error: fails with the prefix and its space removed, so "error: X" reports "X".
		/// Everything else passes, including text without the ok. prefix. addMessage must be
		/// non-null for the failing cases.
		/// </summary>
		private static bool CheckResponse(string response, Action<string> addMessage)
		{
			if (String.IsNullOrEmpty(response))
			{
				addMessage("Keine Antwort!");
				return false;
			}

			if (response.StartsWith("abort:"))
			{
				var message = response.Replace("abort: ", "");
				addMessage(message);
				return false;
			}

			if (response.StartsWith("error:"))
			{
				var message = response.Replace("error: ", "");
				addMessage(message);
				return false;
			}

			if (response.StartsWith("ok."))
			{
				return true;
			}

			return true;
		}

		/// <summary>
		/// Locks and closes the live database, then copies it to the temp file, repeating until the
		/// MD5 hashes of source and copy match. The copy is stripped of local-only and server-owned
		/// rows, vacuumed, read, compressed and returned as Base64. It returns null after ten
		/// mismatching copies.
		/// </summary>
		private static String PrepareDatabaseForUpload(Action<String> addMessage)
		{
			// lock database

			Database.Default.Locked = true;

			Database.Default.Close();
			String path = Path.Combine(PlatformService.DatabaseDir, Database.DefaultFileName);
			String destination = Path.Combine(PlatformService.DatabaseDir, Database.TempFileName);
			Boolean same = false;
			int retry = 0;
			while (!same)
			{
				retry++;
				// Allows ten copy attempts; the eleventh pass gives up.
				if (retry > 10) { addMessage("Datenbankkopie korrupt!"); return null; }
				PlatformService.CopyFile(path, destination);
				Byte[] sourceData = PlatformService.ReadFile(path);
				Byte[] destinationData = PlatformService.ReadFile(destination);
				String sourceHash = welsaFen.Security.Cryptography.MD5.GetHashString(sourceData);
				String destinationHash = welsaFen.Security.Cryptography.MD5.GetHashString(destinationData);
				same = (sourceHash.Equals(destinationHash));
			}
			
			// The cleanup statements run through the database returned by OpenTempDB; the file
			// read back afterwards is the temp copy, not the live database.
			Database db = Database.OpenTempDB();

			// cleanup

			String sql = "";
			
			// allways clean mitarbeiter

			sql = "DELETE FROM Mitarbeiter;";
			db.Execute(sql);

			// only on local database

			List<String> pInfo = db.TableInfo("Patienten");
			// TableInfo returning entries is used as the test that the table exists; this block
			// runs only when Patienten is present.
			if (pInfo != null && pInfo.Count > 0)
			{
				sql = " DELETE FROM Patienten;";
				db.Execute(sql);

				// Keeps service rows that are new or belong to a new tour plan.
				sql = " DELETE FROM Leistungen WHERE Neu=0 AND TourenplanID NOT IN";
				sql += " (SELECT TourenplanID FROM Tourenplan WHERE Neu=1);";
				db.Execute(sql);

				sql = " UPDATE Tourenplan SET Freitext=NULL, Hinweis=NULL, Notizen=NULL;";
				db.Execute(sql);
		
				// Must run after the Leistungen cleanup, so it removes tour plans left without any
				// service row.
				sql = " DELETE FROM Tourenplan WHERE TourenplanID NOT IN";
				sql += " (SELECT TourenplanID FROM Leistungen);";
				db.Execute(sql);

				sql = " DELETE FROM ArtDerVersorgung;";
				db.Execute(sql);

				sql = " DELETE FROM ArtDerLeistung";
				db.Execute(sql);


				sql = " DELETE FROM Fahrzeuge;";
				db.Execute(sql);

				sql = " DELETE FROM Kontakte;";
				db.Execute(sql);
			}

			// allways clean uebergabe

			List<String> uInfo = db.TableInfo("Uebergabe");
			// Keeps only rows with Neu other than 0, that is the locally created handovers.
			if (uInfo != null && uInfo.Count > 0)
			{
				sql = 
"\r\n" +
"DELETE FROM Uebergabe\r\n" +
"WHERE Neu=0\r\n" +
"";
				db.Execute(sql);
			}

			
			// allways clean textbausteine
			
			List<String> tInfo = db.TableInfo("Textbausteine");
			if (tInfo != null && tInfo.Count > 0)
			{
				sql = 
"DELETE FROM Textbausteine";
				db.Execute(sql);
			}

			// allways clean signature

			List<String> sInfo = db.TableInfo("Unterschrift");
			// Like Uebergabe, only signatures with Neu other than 0 stay in the upload.
			if (sInfo != null && sInfo.Count > 0)
			{
				sql =
"\r\n" +
"DELETE FROM Unterschrift\r\n" +
"WHERE Neu=0\r\n" +
"";
				db.Execute(sql);
			}

			// shrink database

			sql = " VACUUM;";
			db.Execute(sql);

			sql = " PRAGMA journal_mode=DELETE";
			db.Value<String>(sql);

			db.Close();


			// load it into the buffer

			Byte[] b = PlatformService.ReadFile(destination);

			// compress it

			b = PlatformService.Compress(b);

			// out as string

			return Convert.ToBase64String(b);
		}

		/// <summary>
		/// Expects text such as "2.1.0#abc". The part after # becomes serverHash, and 2.1.0 against
		/// a local 2.0.5 returns true. Text without a dot returns false, and a # in first position
		/// is not split off. Any parse failure returns true, so an update is attempted.
		/// </summary>
		private static Boolean CompareVersions(String serverVersion, out String serverHash)
		{
			serverHash = null;
			try
			{
				if ( String.IsNullOrEmpty(serverVersion) )
					return false;

				if ( !serverVersion.Contains(".") )
					return false;

				int hashIndex = serverVersion.IndexOf("#");
				if (hashIndex > 0)
				{
					serverHash = serverVersion.Substring(hashIndex + 1);
					serverVersion = serverVersion.Substring(0, hashIndex);
				}

				Version v = new Version(PlatformService.VersionName);
				Version s = new Version(serverVersion);
				return (s > v);
			}
			catch { return true; }
		}

		/// <summary>
		/// A patch is applied to the installed APK at LocalPath and written to UpdatePath;
		/// otherwise the bytes are saved there directly. With a server hash, the written file's MD5
		/// must match it case-insensitively, or false is returned. Without a hash, the file is
		/// accepted unchecked.
		/// </summary>
		private static bool SaveUpdate(byte[] data, String serverHash, Boolean applyPatch, Action<String> addMessage)
		{
			if (data == null || data.Length == 0)
			{
				addMessage("Keine Update-Daten!");
				return false;
			}

			String update = PlatformService.UpdatePath;

			if (applyPatch)
			{
				using (var output = PlatformService.OpenFile(PlatformService.LocalPath, false))
				using (var outputFile = PlatformService.OpenFile(update, true))
					BsDiff.BinaryPatchUtility.Apply(output, () => new MemoryStream(data), outputFile);
			}
			else
				PlatformService.SaveFile(update, data);

			// are we trusted to apk?
			
			if (!String.IsNullOrEmpty(serverHash))
			{
				using (Stream s = PlatformService.OpenFile(update, false))
				{
					string updateHash = welsaFen.Security.Cryptography.MD5.GetHashString(s);
					if (! String.Equals(updateHash, serverHash, StringComparison.CurrentCultureIgnoreCase))
					{
						addMessage("Update nicht verifizierbar");
						return false;
					}
				}
			}

			return true;
		}
		
		/// <summary>
		/// Decodes Base64, decompresses and writes the result to the temp file. Decoding errors
		/// become a message, while decompression or write errors propagate to DoSync's catch.
		/// </summary>
		private static bool SaveDownloadAsDatabase(String downloadString, Action<String> addMessage)
		{
			if (downloadString == null || downloadString.Length == 0)
			{
				addMessage("Keine Daten!");
				return false;
			}

			// 2.1. get the Base64 Data

			Byte[] data = null;

			try
			{
				data = Convert.FromBase64String(downloadString);
			}
			catch
			{
				addMessage("Empfangene Datenbank korrupt");
				return false;
			}

			// 2.2. get it into a new middle database

			String middle = Path.Combine(PlatformService.DatabaseDir, Database.TempFileName);

			data = PlatformService.Decompress(data);
			PlatformService.SaveFile(middle, data);

			return true;
		}

		/// <summary>
		/// Needs the temp file to exist. It closes the live database, copies it to the backup file
		/// when present, copies the temp file over it and clears the lock. The temp file stays in
		/// place.
		/// </summary>
		private static bool SwapDatabases(Action<String> addMessage)
		{
			String middle = Path.Combine(PlatformService.DatabaseDir, Database.TempFileName);
			String path = Path.Combine(PlatformService.DatabaseDir, Database.DefaultFileName);
			String backup = Path.Combine(PlatformService.DatabaseDir, Database.BackupFileName);

			if (!PlatformService.Exists(middle))
			{
				addMessage("Quell-Datei nicht gefunden!");
				return false;
			}

			Database.Default.Close();

			if ( PlatformService.Exists(path) )
				PlatformService.CopyFile(path, backup);

			PlatformService.CopyFile(middle, path);

			Database.Default.Locked = false;

			return true;
		}

		/// <summary>
		/// Options.Reset is called before SyncDate, ServerPort and Message are read. The server and
		/// port settings are updated only when ServerPort splits into at least two parts.
		/// </summary>
		private static String SaveSettings(Options options)
		{
			options.Reset();

			AppSettings.LastSyncDate = options.SyncDate;

			#pragma warning disable 618
			String[] sp = options.ServerPort.Split(':');
			#pragma warning restore 618
			if (sp.Length > 1)
			{
				AppSettings.Server = sp[0];
				AppSettings.Port = sp[1];
			}

			return options.Message;
		}

		/// <summary>
		/// Creates the Pflegeprozess table if it is missing, deletes every row, then saves each
		/// downloaded process. Empty JSON therefore leaves the table empty. Any exception after the
		/// delete leaves the table partly filled and reports a generic message.
		/// </summary>
		private static async Task<Boolean> SavePdoku(String pdokuJson, Action<String> addMessage)
		{
			try
			{
				String sql =
"\r\n" +
"CREATE TABLE IF NOT EXISTS Pflegeprozess (\r\n" +
"  _id INTEGER PRIMARY KEY,\r\n" +
"  ProzessID TEXT,\r\n" +
"  ParentID TEXT,\r\n" +
"  AccountID TEXT,\r\n" +
"  Kennung TEXT,\r\n" +
"  Datum TEXT,\r\n" +
"  MitarbeiterID TEXT,\r\n" +
"  LastUpdate TEXT,\r\n" +
"  Neu INTEGER,\r\n" +
"  fields TEXT\r\n" +
")\r\n";

				Database.Default.Execute(sql);

				sql =
"\r\n" +
"DELETE FROM Pflegeprozess\r\n";

				Database.Default.Execute(sql);

				if (String.IsNullOrEmpty(pdokuJson))
					return true;

				List<PflegeProzess> proezsse = JsonConvert.DeserializeObject<List<PflegeProzess>>(pdokuJson);
				foreach (PflegeProzess pp in proezsse)
					await pp.Save();
			}
			catch (Exception ex)
			{
				String msg = ex.Message;
				addMessage("Empfangene Pflegedokumentationen korrupt");
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns JSON for every Pflegeprozess row with Neu other than 0. It returns null when the
		/// table is missing, has no such rows, or an error occurs; only the error case adds a
		/// message.
		/// </summary>
		private static async Task<String> PreparePdoku(Action<string> addMessage)
		{
			try
			{
				List<String> info = Database.Default.TableInfo("Pflegeprozess");
				if (info != null && info.Count > 0)
				{
					String sql =
"\r\n" +
"SELECT *\r\n" +
"FROM Pflegeprozess\r\n" +
"WHERE Neu<>0\r\n";

					List<ReaderItem> result = await Database.Default.List(sql);
					if (result.Count > 0)
						return JsonConvert.SerializeObject(result.ConvertAll(PflegeProzess.Load));
				}
			}
			catch (Exception ex)
			{
				String msg = ex.Message;
				addMessage("Pflegedokumentationen können nicht vorbereitet werden!");
			}

			return null;
		}


		/// <summary>
		/// True when the current database has a Queue table. The result is cached, including false
		/// after an exception, until DoSync clears the cache.
		/// </summary>
		public static Boolean IsAutoSyncPossible
		{
			get
			{
				if (!m_IsAutoSyncPossible.HasValue)
				{
					try
					{
						List<String> info = Database.Default.TableInfo("Queue");
						m_IsAutoSyncPossible = (info != null) && (info.Count > 0);
					}
					catch (Exception ex)
					{
						String msg = ex.Message;
						m_IsAutoSyncPossible = false;
					}
				}

				return m_IsAutoSyncPossible.Value;
			}
		}



		// AutoSync

		public static void InitAutoSync()
		{
			// The timer fires every 15 seconds and keeps running because TimerFunction always
			// returns true. Setting NextAutoSync to now makes the first tick eligible to start a
			// run.
			Xamarin.Forms.Device.StartTimer(new TimeSpan(0, 0, 15), TimerFunction);
			NextAutoSync = DateTime.Now;
		}

		/// <summary>
		/// Starts DoAutoSync on a background task when it is due, enabled and not already running.
		/// Afterwards, unless the schedule was moved or stopped meanwhile, the next run is set 15
		/// to 45 minutes ahead: NextDouble 0.5 gives 30 minutes. A MaxValue stop is never exceeded,
		/// so it persists.
		/// </summary>
		private static Boolean TimerFunction()
		{
			try
			{
				if ((DateTime.Now > NextAutoSync) && AppSettings.AutoSyncEnabled && !IsAutoSyncRunning)
				{
					IsAutoSyncRunning = true;
					// The task is not awaited, so the timer callback returns at once; DoAutoSync's
					// result is discarded.
					Task.Factory.StartNew(async () =>
					{
						await DoAutoSync();

						if ((DateTime.Now > NextAutoSync) && AppSettings.AutoSyncEnabled)
						{
							Random random = new Random();
							Double random_time_span = (15 + 30 * random.NextDouble());
							NextAutoSync = DateTime.Now.AddMinutes(random_time_span);
						}

						// Clearing the flag is what ends the wait in StopAutoSync.
						IsAutoSyncRunning = false;
					});
				}
			}
			catch (Exception) { }

			return true;
		}

		public static async Task StopAutoSync()
		{
			// MaxValue blocks new timer starts and makes a running DoAutoSync throw at its next
			// CheckStop; the loop then polls every 100 ms until that run finishes.
			NextAutoSync = DateTime.MaxValue;
			while (IsAutoSyncRunning == true)
				await Task.Delay(100);
		}

		/// <summary>
		/// Records a changed item for the next auto-sync when the Queue table exists, and makes the
		/// next timer tick, within 15 seconds, eligible to run. DoAutoSync reads only Uebergabe
		/// entries.
		/// </summary>
		public static void Queue(String tableName, Guid itemID)
		{
			if (IsAutoSyncPossible == true)
			{
				String sql =
"\r\n" +
"INSERT INTO Queue\r\n" +
"(QueueID, TableName, ItemID, LastUpdate, Upload)\r\n" +
"VALUES (@queueID, @tableName, @itemID, @lastUpdate, 1)\r\n" +
"";

				Database.Default.Execute(sql, P("@queueID", Guid.NewGuid()), P("@tableName", tableName), P("@itemID", itemID), P("@lastUpdate", DateTime.Now));

				NextAutoSync = DateTime.Now;
			}
		}

		/// <summary>
		/// Reports nothing, since its progress action is a no-op. It needs a mandant login and runs
		/// the same handshake as DoSync. It then upserts handovers changed on the server since the
		/// last auto-sync, uploads queued handovers, clears their queue entries and new flags, and
		/// closes the session.
		/// </summary>
		private static async Task<Boolean> DoAutoSync()
		{
			Action<String> reportProgress = (progress) => { };

			try
			{
				// Read queue

				reportProgress("Warteschlange lesen");

				// Selects the handover rows whose IDs appear in the queue; duplicate queue entries
				// for one item yield a single row.
				String sql =
"\r\n" +
"SELECT u.*\r\n" +
"FROM Uebergabe u\r\n" +
"WHERE UebergabeID IN (\r\n" +
"  SELECT DISTINCT q.ItemID\r\n" +
"  FROM Queue q\r\n" +
"  WHERE q.TableName=@tableName\r\n" +
")\r\n" +
"";

				List<ReaderItem> queue = await Database.Default.List(sql, P("@tableName", "Uebergabe"));

				
				// Read settings

				reportProgress("Optionen lesen");

				Options options = Database.Default.Options;

				int retry = 0;

				List<String> messages = new List<string>();
				Action<String> addMessage = (m) => messages.Add(m);

				CheckStop();

				String server = AppSettings.Server;
				String port = AppSettings.Port;

				if (String.IsNullOrEmpty(server) || String.IsNullOrEmpty(port))
				{
					reportProgress("Server-Einstellung fehlt!");
					return false;
				}

				// Without mandant settings there is no secret, and a PIN cannot be requested in
				// the background.
				if (String.IsNullOrEmpty(options.Database) || (options.MandantID == Guid.Empty))
				{
					reportProgress("Datenbank-Einstellung fehlt!");
					return false;
				}

				String methode = $"{MANDANT}/{options.Database}:{options.MandantID}";
				String secret  = $"{options.MandantID}";


				String sessionUrl = null;
				Boolean requestNews = false;
				Boolean submitRows = false;

				CheckStop();
				reportProgress("Server kontaktieren");

				retry = 0;
				while (retry++ < MAX_RETRY)
				{
					if (!String.IsNullOrEmpty(options.InternalServer))
					{
						CheckStop();
						sessionUrl = await GetRedirectLocationAsync($"https://{options.InternalServer}:{port}/CareTourSync/", addMessage);
					}

					if (String.IsNullOrEmpty(sessionUrl))
					{
						CheckStop();
						sessionUrl = await GetRedirectLocationAsync($"https://{server}:{port}/CareTourSync/", addMessage);
					}

					if (String.IsNullOrEmpty(sessionUrl))
					{
						CheckStop();

						reportProgress(String.Join(Environment.NewLine, messages)); // display old error
						messages.Clear();
						reportProgress($"Server kontaktieren, {retry+1}. Versuch");
						await Task.Delay(250);
					}

					if (!String.IsNullOrEmpty(sessionUrl))
						break;
				}

				if (String.IsNullOrEmpty(sessionUrl))
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				CheckStop();


				// Hello

				String hi = sessionUrl + "hello/" + VERSION + "/" + methode;

				string response = null;
				String ch = null;

				if (await DownloadAsync<String>(hi, (r) => response = r, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
					return false;

				ch = response;

				
				// Login

				CheckStop();
				reportProgress("Login beim Server");

				String md = welsaFen.Security.Cryptography.MD5.GetHashString(secret + ch);

				if (await DownloadAsync<String>(sessionUrl + "login/" + md, (r) => response = r, addMessage) == false)
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
					return false;

				try
				{
					// send login info

					String login = PlatformService.DeviceInfo();
					String version = PlatformService.VersionName;
					if (!String.IsNullOrEmpty(version))
						login += "\r\nApkVersion: " + version;

					String build = BuildMetadata.BuildDate;
					if (!String.IsNullOrEmpty(build))
						login += "\r\nBuildDate: " + build;

					login = Convert.ToBase64String(Encoding.UTF8.GetBytes(login));

					CheckStop();
					reportProgress("Anmeldedaten senden");

					await DownloadAsync<String>(sessionUrl + "info/device/" + login, (r) => response = r);
				}
				catch { }

				
				// Fetch news

				DateTime lastAutoSyncDate = AppSettings.LastAutoSyncDate;
				// Falls back to the last full sync date when no auto-sync has completed yet.
				if (lastAutoSyncDate == DateTime.MinValue)
					lastAutoSyncDate = AppSettings.LastSyncDate;

				// If neither date is later than the SQL minimum date, the news request is skipped.
				if (lastAutoSyncDate > Database.SQLMINDATE)
				{
					CheckStop();
					reportProgress("Neue Daten abrufen");

					if (await DownloadAsync<String>(sessionUrl + "request/news/uebergabe/" + Common.SQL_DATE_TIME(lastAutoSyncDate), (r) => response = r, addMessage) == false)
						return false;

					if (CheckResponse(response, null) == false)
						return false;

					String newsJson = response;
					

					CheckStop();
					reportProgress("Neue Daten speichern");

					// store news

					JsonConverter[] converters = new JsonConverter[]
					{
						new ReaderItemJsonConverter(),
					};

					List<ReaderItem> news = JsonConvert.DeserializeObject<List<ReaderItem>>(newsJson, converters);
					foreach (ReaderItem n in news)
					{
						// Upsert: a bare row is inserted only if the ID is missing, then every
						// column is updated from the server row. Rows whose ID reads as Guid.Empty
						// are skipped.
						Guid uebergabeID = nz.Guid(n, "UebergabeID");
						if (uebergabeID != Guid.Empty)
						{
							sql =
"\r\n" +
"INSERT INTO Uebergabe\r\n" +
"(UebergabeID)\r\n" +
"SELECT @uebergabeID\r\n" +
"WHERE NOT EXISTS (SELECT 1 FROM Uebergabe WHERE UebergabeID=@uebergabeID)\r\n" +
"";

							Database.Default.Execute(sql, P("@uebergabeID", uebergabeID));

							sql =
"\r\n" +
"UPDATE Uebergabe\r\n" +
"SET TourID=@tourID, AccountID=@accountID, MitarbeiterID=@mitarbeiterID, Datum=@datum, HB=@hb, Notizen=@notizen, LastUpdate=@lastUpdate\r\n" +
"WHERE UebergabeID=@uebergabeID\r\n" +
"";

							Database.Default.Execute(sql
								, P("@uebergabeID", uebergabeID)
								, P("@tourID", n["TourID"])
								, P("@accountID", n["AccountID"])
								, P("@mitarbeiterID", n["MitarbeiterID"])
								, P("@datum", n["Datum"])
								, P("@hb", n["HB"])
								, P("@notizen", n["Notizen"])
								, P("@lastUpdate", n["LastUpdate"])
								);

							CheckStop();
						}
					}

					// Set only after every received row has been stored, so an aborted run fetches
					// the same period again.
					AppSettings.LastAutoSyncDate = DateTime.Now;
					requestNews = true;
				}
				
				
				// Submit queue

				if (queue != null && queue.Count > 0)
				{
					CheckStop();
					reportProgress("Daten aus Warteschlange senden");

					JsonConverter[] converters = new JsonConverter[]
					{
						new ReaderItemJsonConverter(),
					};

					// Serialized with the same ReaderItem converter used for reading news.
					String queueString = JsonConvert.SerializeObject(queue, converters);
					
					String submitUrl = sessionUrl + "submit/row/uebergabe";

					HttpContent content = new StringContent(queueString);
					if (await UploadAsync<String>(submitUrl, content, (r) => response = r, addMessage, gzip: false) == false)
						return false;

					if (CheckResponse(response, null) == false)
						return false;

					// cleanup queue

					reportProgress("Warteschlange bereinigen");

					// Runs only after the server accepted the rows. It removes every queue entry
					// for each submitted ID and clears Neu, so the row no longer counts as locally
					// new.
					foreach (ReaderItem q in queue)
					{
						Database.Default.Execute(
"\r\n" +
"DELETE FROM Queue\r\n" +
"WHERE TableName=@tableName AND ItemID=@itemID\r\n" +
"",
							P("@tableName", "Uebergabe"),
							P("@itemID", q["UebergabeID"])
							);

						Database.Default.Execute(
"\r\n" +
"UPDATE Uebergabe\r\n" +
"SET Neu=0\r\n" +
"WHERE UebergabeID=@uebergabeID\r\n" +
"",
							P("@uebergabeID", q["UebergabeID"])
							);
					}

					submitRows = true;
				}



				// Close the session

				CheckStop();
				reportProgress("Serververarbeitung");

				String byeUrl = sessionUrl + "bye";

				// A failed bye aborts with a message only when news were fetched or rows
				// submitted. Otherwise the check below runs on whatever the response variable
				// holds.
				if (await DownloadAsync<String>(byeUrl, (r) => response = r, addMessage) == false && (requestNews || submitRows))
				{
					reportProgress(String.Join(Environment.NewLine, messages));
					return false;
				}

				if (CheckResponse(response, addMessage) == false)
					return false;

				reportProgress("AutoSync abgeschlossen");
			}
			catch (Exception ex)
			{
				reportProgress(ex.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Throws when NextAutoSync is MaxValue, as set by StopAutoSync; DoAutoSync's catch turns
		/// this into a false result.
		/// </summary>
		private static void CheckStop()
		{
			if (NextAutoSync == DateTime.MaxValue)
				throw new Exception("Abgebrochen");
		}


    }
}

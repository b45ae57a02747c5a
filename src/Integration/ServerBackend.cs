/*
 * Sends each call to the subscription service as a JSON POST and turns every outcome into a Result
 * with a Status and a Russian sentence the user can read. Each public call builds a request object
 * and passes it to Post with a callback that copies fields out of the parsed response. Post runs
 * that callback only when a response body parsed to a non-null object. HTTP failures go through
 * FromWebException, which reads the service's error JSON, picks a Status with MapError and fills a
 * missing message from DefaultMessage. Quota blocks in successful replies reach
 * LicenseInfo.ApplyQuota through Absorb. Calls that need a stored key check for it first; the link
 * calls run without one, and LinkPoll stores the key it receives.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using WindowCapture.Models;
using WindowCapture.Helpers;

namespace WindowCapture.Integration
{
	/// <summary>
	/// Разговор с сервисом подписки.
	///
	/// Ключ модели здесь не хранится - он лежит на сервере. Здесь же один аккуратный рассказ
	/// о том, что произошло, понятной фразой для пользователя.
	/// </summary>
	public static class ServerBackend
	{
		/// <summary>Адрес сервиса.</summary>
		public static string BaseUrl = Environment.GetEnvironmentVariable("WINDOWCAPTURE_SERVER_URL") ?? "https://api.service.example";

		/// <summary>
		/// Sent twice on every request: inside the User-Agent as "WindowCapture/2.1" and on its own
		/// in the X-App-Version header.
		/// </summary>
		public const string AppVersion = "2.1";

		/// <summary>
		/// 90 000 ms is 90 seconds. Post uses it both as Timeout, which covers getting the request
		/// stream and the response, and as ReadWriteTimeout, which covers writing the body and
		/// reading the reply.
		/// </summary>
		static readonly int TimeoutMs = 90000; // картинка бывает большой

		// ---------------------------------------------------------------
		// Вызовы

		public enum Status
		{
			/// <summary>
			/// Ok is zero, so a Result built with new reports Ok until Status is set. Fail and
			/// FromWebException always set Status, and Post sets it before calling the callback.
			/// </summary>
			Ok = 0,
			NoLicense = 1,
			LicenseInvalid = 2,
			LicenseExpired = 3,
			DeviceLimit = 4,
			DeviceBusy = 5,
			TakeoverLimit = 6,
			QuotaExceeded = 7,
			RateLimited = 8,
			ServiceUnavailable = 9,
			NetworkError = 10
		}

		/// <summary>
		/// One shape serves every call. Only the fields that belong to the call that produced it
		/// are filled; the rest keep their defaults (null, 0 or false).
		/// </summary>
		public class Result
		{
			public Status Status;
			/// <summary>
			/// Set on every failure path: Fail passes its text, and FromWebException falls back to
			/// DefaultMessage. On success Post leaves it null.
			/// </summary>
			public string Message;       // готовая фраза по-русски, показывается как есть
			public string ActionUrl;     // ссылка на личный кабинет, если понадобится
			/// <summary>
			/// Copied from retry_after in the error body; stays 0 when the body has no such field
			/// or could not be parsed.
			/// </summary>
			public int RetryAfterSeconds;

			// ответы
			public string Description;
			public string Caption;
			public List<string> Texts;
			public string Model;

			// заняло другое устройство
			public string BusyDeviceLabel;
			/// <summary>
			/// These two fields and BusyDeviceLabel are filled only when an error body carries a
			/// busy block; otherwise they stay null and 0.
			/// </summary>
			public int BusyIdleSeconds;
			public int BusyFreeInSeconds;

			// можно перенести подписку на этот компьютер
			public bool CanTakeover;

			// привязка устройства
			public string LinkDeviceCode;
			public string LinkUserCode;
			public string LinkVerifyUrl;
			/// <summary>
			/// LinkStart replaces a missing or non-positive interval with 3 seconds and a missing
			/// or non-positive expiry with 900 seconds (15 minutes).
			/// </summary>
			public int LinkIntervalSeconds;
			public int LinkExpiresInSeconds;
			public string LinkState; // pending / approved

			public bool Ok
			{
				get
				{
					return Status == Status.Ok;
				}
			}
		}

		/// <summary>Любая картинка - один рисунок целиком, или участок для страницы документа - в подпись.</summary>
		public static Result Describe(Bitmap image, string previousContext, bool takeover = false)
		{
			LicenseInfo info = LicenseInfo.Instance;
			// The key check comes before encoding, so no image is encoded or counted when there is
			// no key.
			if (!info.HasKey)
			{
				return Fail(Status.NoLicense, "Подписка не подключена. Откройте настройки и введите ключ.");
			}

			ImageCodec.Encoded jpeg;
			// Any exception from reading settings or encoding is reported as NetworkError with the
			// exception text added. No request is sent in that case.
			try
			{
				GeminiSettings gem = TitlePageData.Instance.Gemini;
				jpeg = ImageCodec.Encode(image, gem.ImageMaxSide, gem.ImageJpegQuality);
				// Counted as soon as encoding succeeds, so the bytes are added even if the request
				// later fails.
				GeminiUsage.AddImageBytes(jpeg.Bytes.Length); // для локальной сводки "сколько перегоняли"
			}
			catch (Exception ex)
			{
				return Fail(Status.NetworkError, "Не удалось подготовить изображение: " + ex.Message);
			}

			// The JPEG goes inline as Base64. Trim keeps only the last ContextCharLimit characters
			// of the previous context, and an empty context is sent as null.
			var req = new DescribeRequest
			{
				Image = Convert.ToBase64String(jpeg.Bytes),
				Mime = jpeg.MimeType,
				Context = Trim(previousContext, TitlePageData.Instance.Gemini.ContextCharLimit),
				Profile = "gost",
				Takeover = takeover
			};

			return Post<DescribeRequest, DescribeResponse>("/v1/describe", req, delegate(DescribeResponse body, Result result)
			{
				result.Description = body.Description;
				result.Caption = body.Caption;
				result.Model = body.Model;
				// Absorb does nothing when the reply has no quota block.
				Absorb(body.Quota);
			});
		}

		/// <summary>Пакетная переформулировка. texts выровнен по индексу с входным списком.</summary>
		public static Result Rephrase(List<string> texts, bool takeover = false)
		{
			LicenseInfo info = LicenseInfo.Instance;
			if (!info.HasKey)
			{
				return Fail(Status.NoLicense, "Подписка не подключена. Откройте настройки и введите ключ.");
			}

			// The list is sent as given. Success only means the reply parsed; the callback does
			// not compare body.Texts with the input count.
			var req = new RephraseRequest { Texts = texts, Takeover = takeover };
			return Post<RephraseRequest, RephraseResponse>("/v1/rephrase", req, delegate(RephraseResponse body, Result result)
			{
				result.Texts = body.Texts;
				Absorb(body.Quota);
			});
		}

		/// <summary>Проверка ключа и подключения.</summary>
		public static Result CheckLicense()
		{
			LicenseInfo info = LicenseInfo.Instance;
			if (!info.HasKey)
			{
				return Fail(Status.NoLicense, "Подписка не подключена.");
			}

			var req = new EmptyRequest();
			// A successful call carries no data of its own here. Its only effects are an Ok status
			// and the quota update, which is how it confirms both the key and the connection.
			return Post<EmptyRequest, StatusResponse>("/v1/status", req, delegate(StatusResponse body, Result result)
			{
				Absorb(body.Quota);
			});
		}

		/// <summary>Уходя, отпустить устройство. Не ждём ответа: закрывающееся окно не должно из-за этого тормозить.</summary>
		public static void ReleaseAsync()
		{
			LicenseInfo info = LicenseInfo.Instance;
			if (!info.HasKey) return;
			// Read now: the caller may clear the stored key before the pool thread runs.
			string key = info.Key;
			// Fire and forget: the response is ignored. Post turns its own failures into a Result,
			// and the outer catch covers anything else. The captured key goes into the
			// Authorization header, while X-Device-Id and X-Device-Label are still read from
			// LicenseInfo when the pool thread runs.
			ThreadPool.QueueUserWorkItem(delegate
			{
				try
				{
					Post<EmptyRequest, StatusResponse>("/v1/release", new EmptyRequest(), delegate(StatusResponse resp, Result result) { }, true, key);
				}
				catch
				{
					// не вышло - не беда
				}
			});
		}

		/// <summary>Начать привязку устройства на сайте (вход в аккаунт в браузере).</summary>
		public static Result LinkStart()
		{
			LicenseInfo info = LicenseInfo.Instance;
			// Falls back to the Windows machine name when no label is stored. The X-Device-Label
			// header, however, sends an empty string in that case.
			var req = new LinkStartRequest { DeviceLabel = info.DeviceLabel ?? Environment.MachineName };
			// Passing false leaves out the Authorization header, since this call is how a key is
			// obtained.
			return Post<LinkStartRequest, LinkStartResponse>("/v1/link/start", req, delegate(LinkStartResponse body, Result result)
			{
				result.LinkDeviceCode = body.DeviceCode;
				result.LinkUserCode = body.UserCode;
				result.LinkVerifyUrl = body.VerifyUrl;
				result.LinkIntervalSeconds = body.Interval > 0 ? body.Interval : 3;
				result.LinkExpiresInSeconds = body.ExpiresIn > 0 ? body.ExpiresIn : 900;
			}, false);
		}

		/// <summary>Опрос статуса привязки. approved приносит ключ, он сразу сохраняется в LicenseInfo.</summary>
		public static Result LinkPoll(string deviceCode)
		{
			var req = new LinkPollRequest { DeviceCode = deviceCode };
			return Post<LinkPollRequest, LinkPollResponse>("/v1/link/poll", req, delegate(LinkPollResponse body, Result result)
			{
				// A missing state is treated as pending. Any state other than approved is only
				// passed back to the caller.
				result.LinkState = body.State ?? "pending";
				// An approved reply without a key still returns LinkState "approved", but nothing
				// is saved and the quota is not applied.
				if (result.LinkState == "approved" && !string.IsNullOrEmpty(body.Key))
				{
					// ключ получен - сразу сохраняем
					LicenseInfo info = LicenseInfo.Instance;
					info.Key = body.Key;
					info.Save();
					Absorb(body.Quota);
				}
			}, false);
		}

		// ---------------------------------------------------------------
		// HTTP

		static Result Post<TReq, TResp>(string path, TReq payload, Action<TResp, Result> onOk) where TResp : class
		{
			// This overload always sends the stored key.
			return Post<TReq, TResp>(path, payload, onOk, true);
		}

		/// <summary>withKey=false для привязки - ключа ещё нет.</summary>
		static Result Post<TReq, TResp>(string path, TReq payload, Action<TResp, Result> onOk, bool withKey, string key = null) where TResp : class
		{
			var result = new Result();
			LicenseInfo info = LicenseInfo.Instance;

			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + path);
				request.Method = "POST";
				request.ContentType = "application/json; charset=utf-8";
				request.Timeout = TimeoutMs;
				request.ReadWriteTimeout = TimeoutMs;
				request.UserAgent = "WindowCapture/" + AppVersion;

		// An explicit key wins over the stored one. ReleaseAsync relies on this.
		if (withKey) request.Headers["Authorization"] = "Bearer " + (key ?? info.Key);
				// Sent on every call, including the link calls that carry no key.
				request.Headers["X-Device-Id"] = info.DeviceId;
				request.Headers["X-App-Version"] = AppVersion;
				// без экранирования кириллица уходит в заголовок исковерканной и сервис получает имя "??????"
				request.Headers["X-Device-Label"] = Uri.EscapeDataString(info.DeviceLabel ?? "");

				// ContentLength must be the UTF-8 byte count, not the character count, because
				// Cyrillic takes two bytes per letter. It has to be set before GetRequestStream is
				// called.
				byte[] body = Encoding.UTF8.GetBytes(Serialize(payload));
				request.ContentLength = body.Length;
				using (Stream stream = request.GetRequestStream())
				{
					stream.Write(body, 0, body.Length);
				}

				// GetResponse throws WebException for non-success HTTP statuses, so error replies
				// are handled in FromWebException, not here.
				using (var response = (HttpWebResponse)request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					string text = reader.ReadToEnd();
					TResp parsed = Deserialize<TResp>(text);
					// null means the reply body was empty. Malformed JSON makes the serializer
					// throw instead, and that ends up in the generic catch as NetworkError.
					if (parsed == null)
					{
						return Fail(Status.ServiceUnavailable, "Сервис вернул непонятный ответ. Попробуйте ещё раз.");
					}
					result.Status = Status.Ok;
					// An exception thrown inside the callback, such as a failed Save in LinkPoll,
					// also lands in the generic catch and is reported as NetworkError.
					onOk(parsed, result);
					return result;
				}
			}
			catch (WebException ex)
			{
				return FromWebException(ex);
			}
			catch (Exception ex)
			{
				Log("unexpected: " + ex.GetType().Name + " " + ex.Message);
				return Fail(Status.NetworkError, "Не удалось связаться с сервисом. Проверьте интернет.");
			}
		}

		static Result FromWebException(WebException ex)
		{
			// Response is null when no HTTP reply arrived at all, for example when the connection
			// failed or timed out.
			var http = ex.Response as HttpWebResponse;

			if (http == null)
			{
				Log("network: " + ex.Status + " " + ex.Message);
				return Fail(Status.NetworkError, ex.Status == WebExceptionStatus.Timeout
					? "Сервис не ответил вовремя. Попробуйте ещё раз."
					: "Нет связи с сервисом. Проверьте интернет.");
			}

			// Failures while reading the error body are swallowed. text then stays empty, and
			// parsing yields null.
			string text = "";
			try
			{
				using (var s = http.GetResponseStream())
				using (var reader = new StreamReader(s, Encoding.UTF8))
				{
					text = reader.ReadToEnd();
				}
			}
			catch { }

			ErrorResponse err = null;
			// Both an empty text and malformed JSON leave err null. Then only the HTTP status
			// decides the Status, and the message comes from DefaultMessage.
			try { err = Deserialize<ErrorResponse>(text); } catch { }

			// The error code takes priority over the HTTP status. For example, a 402 whose body
			// says "device_busy" becomes DeviceBusy, not QuotaExceeded.
			var result = new Result
			{
				Status = MapError(err != null ? err.Error : null, (int)http.StatusCode),
				Message = (err != null && !string.IsNullOrEmpty(err.Message)) ? err.Message : null,
				ActionUrl = err != null ? err.ActionUrl : null,
				RetryAfterSeconds = err != null ? err.RetryAfter : 0,
				CanTakeover = err != null && err.CanTakeover
			};

			// кто занял ключ
			if (err != null && err.Busy != null)
			{
				result.BusyDeviceLabel = err.Busy.DeviceLabel;
				result.BusyIdleSeconds = err.Busy.IdleSeconds;
				result.BusyFreeInSeconds = err.Busy.FreeInSeconds;
			}

			// если сервис не прислал человеческий текст, у клиента свой есть всегда
			if (string.IsNullOrEmpty(result.Message))
			{
				result.Message = DefaultMessage(result.Status);
			}

			Log("http " + (int)http.StatusCode + " -> " + result.Status);
			return result;
		}

		/// <summary>
		/// A null or unknown code falls through to the HTTP status checks. For example, 403 becomes
		/// LicenseInvalid, 409 becomes DeviceBusy, and 500 or any other unlisted status becomes
		/// ServiceUnavailable.
		/// </summary>
		static Status MapError(string code, int httpStatus)
		{
			switch (code)
			{
				case "license_missing": return Status.NoLicense;
				case "license_invalid": return Status.LicenseInvalid;
				case "license_expired": return Status.LicenseExpired;
				case "device_limit": return Status.DeviceLimit;
				case "device_busy": return Status.DeviceBusy;
				case "takeover_limit": return Status.TakeoverLimit;
				case "quota_exceeded": return Status.QuotaExceeded;
				case "rate_limited": return Status.RateLimited;
				case "upstream_unavailable":
				case "maintenance": return Status.ServiceUnavailable;
			}

			// код ошибки не распознали - ориентируемся по статусу
			if (httpStatus == 409) return Status.DeviceBusy;
			if (httpStatus == 401 || httpStatus == 403) return Status.LicenseInvalid;
			if (httpStatus == 402) return Status.QuotaExceeded;
			if (httpStatus == 429) return Status.RateLimited;

			return Status.ServiceUnavailable;
		}

		/// <summary>
		/// NetworkError and Ok have no case of their own and get the generic "could not reach the
		/// service" text.
		/// </summary>
		static string DefaultMessage(Status s)
		{
			switch (s)
			{
				case Status.NoLicense: return "Подписка не подключена.";
				case Status.LicenseInvalid: return "Ключ подписки не распознан. Проверьте, что скопировали его целиком.";
				case Status.LicenseExpired: return "Подписка закончилась. Продлите её, чтобы описания снова заполнялись сами.";
				case Status.DeviceLimit: return "Ключ уже используется на другом компьютере. Отключите его в личном кабинете.";
				case Status.DeviceBusy: return "Ключ сейчас занят на другом компьютере.";
				case Status.TakeoverLimit: return "Ключ слишком часто переносили между компьютерами. Похоже, им пользуется несколько человек — оформите отдельную подписку.";
				case Status.QuotaExceeded: return "Рисунки по тарифу на этот период закончились.";
				case Status.RateLimited: return "Слишком много запросов подряд. Подождите несколько секунд.";
				case Status.ServiceUnavailable: return "Сервис временно недоступен. Мы уже чиним.";
				default: return "Не удалось связаться с сервисом.";
			}
		}

		/// <summary>
		/// Only Status and Message are set; every other field keeps its default.
		/// </summary>
		static Result Fail(Status s, string message)
		{
			return new Result { Status = s, Message = message };
		}

		static void Absorb(QuotaDto q)
		{
			// A reply without a quota block leaves the stored values untouched.
			if (q == null) return;
			LicenseInfo.Instance.ApplyQuota(q.Used, q.Limit, q.Resets, q.Plan, q.PlanTitle, q.ValidUntil);
		}

		/// <summary>
		/// Keeps the end of the text, not the start. For example, with limit 400 a 1000-character
		/// context becomes Substring(600), its last 400 characters. Null or empty input returns
		/// null, and a limit of 0 or less is treated as 400.
		/// </summary>
		static string Trim(string s, int limit)
		{
			if (string.IsNullOrEmpty(s)) return null;
			if (limit <= 0) limit = 400;
			// Whitespace is removed before the length check, so it does not count toward the
			// limit.
			s = s.Trim();
			return s.Length > limit ? s.Substring(s.Length - limit) : s;
		}

		static void Log(string message)
		{
			try
			{
				// The log sits under the user's Application Data folder in
				// WindowCapture\server.log. Any failure is swallowed, so logging can never change
				// a call's result.
				string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"WindowCapture", "server.log");
				File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine, Encoding.UTF8);
			}
			catch { }
		}

		// ---------------------------------------------------------------
		// JSON - DataContract, без внешних зависимостей и Newtonsoft

		internal static string Serialize<T>(T value)
		{
			// The serializer writes only members marked with DataMember, under the names given in
			// those attributes. An EmptyRequest therefore becomes "{}".
			var ser = new DataContractJsonSerializer(typeof(T));
			using (var ms = new MemoryStream())
			{
				ser.WriteObject(ms, value);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		internal static T Deserialize<T>(string json) where T : class
		{
			// An empty body returns null without parsing. Post and FromWebException both treat
			// that as "no usable reply".
			if (string.IsNullOrEmpty(json)) return null;
			var ser = new DataContractJsonSerializer(typeof(T));
			using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				// The "as" cast returns null instead of throwing if the object read is not a T.
				return ser.ReadObject(ms) as T;
			}
		}

		// ---------- запросы и ответы ----------

		[DataContract]
		public class EmptyRequest
		{
		}

		[DataContract]
		public class LinkStartRequest
		{
			[DataMember(Name = "device_label")] public string DeviceLabel { get; set; }
		}

		[DataContract]
		public class LinkStartResponse
		{
			[DataMember(Name = "device_code")] public string DeviceCode { get; set; }
			[DataMember(Name = "user_code")] public string UserCode { get; set; }
			[DataMember(Name = "verify_url")] public string VerifyUrl { get; set; }
			/// <summary>
			/// Missing numbers deserialize as 0, which LinkStart replaces with its defaults.
			/// </summary>
			[DataMember(Name = "interval")] public int Interval { get; set; }
			[DataMember(Name = "expires_in")] public int ExpiresIn { get; set; }
		}

		[DataContract]
		public class LinkPollRequest
		{
			[DataMember(Name = "device_code")] public string DeviceCode { get; set; }
		}

		[DataContract]
		public class LinkPollResponse
		{
			[DataMember(Name = "state")] public string State { get; set; }
			[DataMember(Name = "key")] public string Key { get; set; }
			/// <summary>
			/// Applied only on an approved reply that carries a key.
			/// </summary>
			[DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
		}

		[DataContract]
		public class DescribeRequest
		{
			[DataMember(Name = "image")] public string Image { get; set; }
			[DataMember(Name = "mime")] public string Mime { get; set; }
			[DataMember(Name = "context")] public string Context { get; set; }
			[DataMember(Name = "profile")] public string Profile { get; set; }
			/// <summary>
			/// Takeover is sent as false unless the caller passes true.
			/// </summary>
			[DataMember(Name = "takeover")] public bool Takeover { get; set; }
		}

		[DataContract]
		public class DescribeResponse
		{
			[DataMember(Name = "description")] public string Description { get; set; }
			[DataMember(Name = "caption")] public string Caption { get; set; }
			[DataMember(Name = "model")] public string Model { get; set; }
			[DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
		}

		[DataContract]
		public class RephraseRequest
		{
			[DataMember(Name = "texts")] public List<string> Texts { get; set; }
			[DataMember(Name = "takeover")] public bool Takeover { get; set; }
		}

		[DataContract]
		public class RephraseResponse
		{
			[DataMember(Name = "texts")] public List<string> Texts { get; set; }
			[DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
		}

		[DataContract]
		public class StatusResponse
		{
			[DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
		}

		/// <summary>
		/// Passed field by field to LicenseInfo.ApplyQuota. Its date fields stay strings and are
		/// not parsed here.
		/// </summary>
		[DataContract]
		public class QuotaDto
		{
			[DataMember(Name = "used")] public int Used { get; set; }
			[DataMember(Name = "limit")] public int Limit { get; set; }
			[DataMember(Name = "resets")] public string Resets { get; set; }
			[DataMember(Name = "plan")] public string Plan { get; set; }
			[DataMember(Name = "plan_title")] public string PlanTitle { get; set; }
			[DataMember(Name = "valid_until")] public string ValidUntil { get; set; }
		}

		/// <summary>
		/// Parsed from the body of a failed HTTP reply. Missing fields keep their defaults, so a
		/// bare {} maps purely by HTTP status.
		/// </summary>
		[DataContract]
		public class ErrorResponse
		{
			[DataMember(Name = "error")] public string Error { get; set; }
			[DataMember(Name = "message")] public string Message { get; set; }
			[DataMember(Name = "action_url")] public string ActionUrl { get; set; }
			[DataMember(Name = "retry_after")] public int RetryAfter { get; set; }
			[DataMember(Name = "can_takeover")] public bool CanTakeover { get; set; }
			[DataMember(Name = "busy")] public BusyDto Busy { get; set; }
		}

		/// <summary>
		/// Copied into the Busy fields of Result only when the error body includes it.
		/// </summary>
		[DataContract]
		public class BusyDto
		{
			[DataMember(Name = "device_label")] public string DeviceLabel { get; set; }
			[DataMember(Name = "idle_seconds")] public int IdleSeconds { get; set; }
			[DataMember(Name = "free_in_seconds")] public int FreeInSeconds { get; set; }
		}
	}
}

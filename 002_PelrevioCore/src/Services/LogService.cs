/*
 * Defines the log record and its JSON form. LogEvent keeps its data in public fields, so both
 * serializers set IncludeFields, which System.Text.Json needs in order to write fields at all.
 * FullException carries its own converter attribute, which takes precedence over the options, so
 * both ToJson and ToJsonWithoutException write it through ExceptionConverter.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Enums;
using Pelrevio.Core.Helpers;
using Pelrevio.Core.Models.Data;
using Pelrevio.Core.Utilities;
using Microsoft.Maui.Devices;
using System;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;

namespace Pelrevio.Core.Services
{
    public class LogEvent
    {
        public string Message;
        public DateTime EventTime;
        public string UserId;
        public string UserEmail;
        public string OrganizationId;
        public string Datacenter;
        public string AppVersion;
        public string OS;
        public string OSVersion;
        public string PhoneType;
        public string Model;
        public string Idiom;
        public string Manufacturer;
        public string ErrorMessage;
        public string StackTrace;
        public string Method;
        public string Source;
        [JsonConverter(typeof(ExceptionConverter))]
        public Exception FullException;
        public string ToJson()
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = true
            };
            options.Converters.Add(new ExceptionConverter());
            return System.Text.Json.JsonSerializer.Serialize(this, options);
        }
        public string ToJsonWithoutException()
        {
            var options = new JsonSerializerOptions
            {
                IncludeFields = true,
                WriteIndented = true
            };
            return System.Text.Json.JsonSerializer.Serialize(this, options);
        }


    }
    public class ExceptionConverter : JsonConverter<Exception>
    {
        /// <summary>
        /// Matches Exception and every derived type, whereas the base JsonConverter&lt;T&gt; check
        /// accepts only Exception itself.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeof(Exception).IsAssignableFrom(typeToConvert);
        }

        public override Exception Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Reading a log event back from JSON therefore throws whenever FullException holds an
            // object.
            throw new NotImplementedException("Deserializing an Exception is not supported.");
        }

        /// <summary>
        /// The serializer writes JSON null for a null FullException without calling this method, so
        /// value is non-null here. A null StackTrace or Source is written as JSON null.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, Exception value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();

            writer.WriteString("Message", value.Message);
            writer.WriteString("StackTrace", value.StackTrace);
            writer.WriteString("Source", value.Source);

            // Recursion follows the InnerException chain to its end, adding one nested object per
            // level.
            if (value.InnerException != null)
            {
                writer.WritePropertyName("InnerException");
                // Written by this converter too, whatever converters the options hold.
                Write(writer, value.InnerException, options);
            }

            writer.WriteEndObject();
        }
    }
}

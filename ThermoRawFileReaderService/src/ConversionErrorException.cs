/*
 * Exception that carries a ConversionDetailsMessage, readable through ErrorDetails, so a catcher
 * gets the conversion failure details as an object.
 */
using System;
using System.Runtime.Serialization;
using WcfRawDataReaderService;

namespace ThermoRawFileReaderService {
    [Serializable]
    public class ConversionErrorException : Exception {
        public ConversionDetailsMessage ErrorDetails { get; private set; }
        /// <summary>
        /// Passes no message to the base Exception, so Message keeps its default text and the
        /// details live only in ErrorDetails.
        /// </summary>
        public ConversionErrorException(ConversionDetailsMessage errorDetails) {
            ErrorDetails = errorDetails;
        }

        protected ConversionErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}

namespace Online
{
    /// <summary>
    /// One row of a score table. isPlayer marks the row belonging to this device.
    /// </summary>
    public struct highscore
    {
        public int rank;
        public string name;
        public float time;
        public bool isPlayer;
    }

    // This is a copy of Errors.php
    public enum Errors
    {
        // Client specific
        DISABLED = -666,// 	"Online Disabled",

        // Transport
        TIMEOUT = -3,	//		"Unknown Communications Error",
        /// <summary>
        /// Negative codes come from the client or transport, and positive codes come from the
        /// server scripts.
        /// </summary>
        HTTP_ERROR = -2,	//		"Unknown HTTP Transport Error",

        // Script
        UNKNOWN = -1,	//		"Unknown Error with Script",
        /// <summary>
        /// Every reply handler treats exactly 0 as success.
        /// </summary>
        OK = 0,	//		"No Errors",

        // Device ID
        INVALID_DEVICEID = 201,	//		"Missing or Invalid Device Id",

        // Profanity
        NO_PROFANITY_RESPONSE = 400,		// no response from profanity server
        INVALID_PROFANITY_RESPONSE = 401,		// invalid response from profanity server
        PROFANITY_DETECTED = 402,		// profanity detected

        // Add High Score
        BAD_SCORE_INSERT = 500,		// 	"Score Not Inserted",
        BAD_SCORE_NAME = 501,		// 	"Score Name Not Inserted",
        // these are both really internal server errors, but for front-end tidying purposes, we'll output a Bad Score

        // Server Side Blocking
        BANNED = 503,			// 	"Device Banned",
        NOT_FOUND = 504,			// 	"Device Not Found",
        NO_LONGER_PRESENT = 505,			// 	"Device No Longer Present",

        // Database
        UNABLE_TO_QUERY_DB = 600,		// 	"Unable to Query Database",
        UNABLE_TO_INSERT_DB = 601,		// 	"Unable to Insert to Database",
        UNABLE_TO_UPDATE_DB = 602,		// 	"Unable to Update Database",
    };
}

/*
 * Fixes the numeric codes sent for machine events, plus the codes for tender types and
 * vend-failure actions. Every event member but one has an explicit value, so reordering the
 * declarations leaves those codes unchanged; the one exception takes its value from the member
 * before it.
 */
using Microsoft.SqlServer.Server;

namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// Each value here is an event code, so it stays fixed once in use; renumbering a member
    /// changes the code sent for it. Ranges group codes by source: 1–12 general, 50s vend
    /// management, 1000s CFE, 2000s TLS, 4000s CC, 6000s bill and coin, 7000s auto map, 8000 cup
    /// machine, 9000s CCTalk.
    /// </summary>
    public enum VMSEventType
    {
        /// <summary>
        /// Codes start at 1, so default(VMSEventType), which is 0, names no event.
        /// </summary>
        DOOR_OPENED = 1,
        DOOR_CLOSED = 2,
        OUT_OF_PAPER = 3,
        OUT_OF_EXCHANGE = 4,
        STOCK_ADDED = 5,
        STOCK_REMOVED = 6,
        STOCK_SOLD = 7,

        /// <summary>
        /// The general block continues straight on from the stock codes and ends at UNKNOWN_EVENT,
        /// 12.
        /// </summary>
        EXCEPTION = 8,
        TEMP_THRESHOLD_EXCEEDED = 9,
        TEMP_THRESHOLD_EXP_TIME_EXCEEDED = 10,
        HEARTBEAT_EXCEPTION = 11,
        UNKNOWN_EVENT = 12,

        /// <summary>
        /// Vend-management codes run without gaps from 50 to 55.
        /// </summary>
        VEND_MGMT_VEND_FAILED = 50,
        VEND_MGMT_PAYOUT_ERROR = 51,
        VEND_MGMT_CREDIT_ABANDONED = 52,
        VEND_MGMT_DROP_SENSOR_FAILED = 53,
        VEND_MGMT_DOOR_TAMPER_FAULT = 54,
        VEND_MGMT_TILT_TAMPER_FAULT = 55,

        // CFE Errors
        CFE_PUSHBUTTON_ERROR         = 1005,
        CFE_DOOR_OPENED_ERROR        = 1006,
        /// <summary>
        /// CFE codes are not contiguous: 1005 and 1006, then 1011 to 1025, then 1028 to 1030. A
        /// loop over a numeric span therefore meets unnamed values, and Enum.IsDefined tells them
        /// apart.
        /// </summary>
        CFE_CUP_CONTAINER_ERROR      = 1011,
        CFE_CUP_DISPENSER_ERROR      = 1012,
        CFE_TEMPERATURE_LOW          = 1013,
        CFE_INLET_WATER_ERROR        = 1014,
        CFE_FILLING_BOILER_ERROR     = 1015,
        CFE_WASTE_CONTAINER_FULL     = 1016,
        CFE_EXPRESSO_GROUP_FAIL      = 1017,
        CFE_COFFE_GRIND_FAIL         = 1018,
        CFE_EXPRESSO_DOSER_FAIL      = 1019,
        CFE_VOLUMETRIC_FAIL          = 1020,
        CFE_SPOON_EXTRACTOR_FAIL     = 1021,
        CFE_SUGAR_DISPENSER_FAIL     = 1022,
        CFE_POWDER_DISPENSER_FAIL    = 1023,
        CFE_ELECTROVALVE_FAIL        = 1024,
        CFE_NO_CUPS                  = 1025,
        CFE_WATER_DISTRIBUTOR_FAIL   = 1028,
        CFE_CUP_JAM                  = 1029,
        CFE_TEMPERATURE_SENSOR_FAIL  = 1030,

        // TLS Errors
        TLS_OTHER_STATUS                            = 2000,
        /// <summary>
        /// TLS codes run without gaps from 2000 to 2024, 25 members in all. Status reports such as
        /// busy (2022) and reset complete (2023) sit in the same block as the faults.
        /// </summary>
        TLS_INVALID_TRAY_REQUESTED                  = 2001,
        TLS_INVALID_CHANNEL_REQUESTED               = 2002,
        TLS_EMPTY_CHANNEL                           = 2003,
        TLS_FAULT_IN_ELEVATOR_MOTOR                 = 2004,
        TLS_FAULT_IN_ELEVATOR_BELT                  = 2005,
        TLS_FAULT_IN_PHOTOTRANSISTORS               = 2006,
        TLS_NO_CHANNEL_DETECTED                     = 2007,
        TLS_FAULT_IN_PRODUCT_DETECTOR               = 2008,
        TLS_PRODUCT_UNDER_ELEVATOR_ALARM            = 2009,
        TLS_ERROR_ELEVATOR_APPROACHING_POSITION     = 2010,
        TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY    = 2011,
        TLS_ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION  = 2012,
        TLS_ELEVATOR_INTERIOR_BLOCKED                       = 2013,
        TLS_ERROR_IN_TESTER_OF_PRODUCT_DETECTOR             = 2014,
        TLS_AUTOMATIC_DOOR_FAULTY                           = 2015,
        TLS_KEYPAD_DISCONNECTED                             = 2016,
        TLS_THERMOMETER_DISCONNECTED                        = 2017,
        TLS_THERMOMETER_PROGRAMMING_LOST                    = 2018,
        TLS_THERMOMETER_FAULTY                              = 2019,
        TLS_PRODUCT_EXPIRED_BECAUSE_TEMPERATURE             = 2020,
        TLS_CHANNELS_POWER_CONSUMPTION_DETECTOR_FAULTY      = 2021,
        TLS_BUSY_FAIL                                       = 2022,
        TLS_RESET_COMPLETE                                  = 2023,
        TLS_UNKWNOWN_ERROR                                  = 2024,

        // CC Errors
        CC_CONN_FAILURE                 = 4000,
        CC_CARD_DECLINED                = 4001,
        CC_CARD_UNKNOWN_FAIL            = 4002,
        CC_BAD_SWIPE                    = 4003,
        CC_RISK_AUTH_CONN_FAIURE        = 4004,
        CC_RISK_AUTH_CARD_DECLINED      = 4005,
        CC_RISK_AUTH_FAILED             = 4006,
        /// <summary>
        /// Despite the errors heading, 4007 reports a successful risk authorization and 4008 a
        /// queued one, so not every code from 4000 to 4009 marks a failure.
        /// </summary>
        CC_RISK_AUTH_SUCCESS            = 4007,
        CC_RISK_AUTH_QUEUED             = 4008,
        CC_SETTLE_PERMAFAIL             = 4009,

        // bill-coin
        BC_COIN_UNIT_REPORTED_FAULT     = 6000,
        /// <summary>
        /// Bill-coin codes form sub-blocks: coin acceptor 6000 to 6009, note acceptor 6010 to 6021,
        /// coin dispenser 6022 to 6026, then 6027 and 6028.
        /// </summary>
        BC_COIN_UNIT_TIMEOUT            = 6001,
        BC_COIN_SELF_TEST_REFUSED       = 6002,
        BC_COIN_REJECT_COIN             = 6003,
        BC_COIN_INHIBITED_COIN          = 6004,
        BC_COIN_FRAUD_ATTEMPT           = 6005,
        BC_COIN_ACCEPTOR_JAM            = 6006,
        BC_COIN_SORTER_JAM              = 6007,
        BC_COIN_INTERNAL_PROBLEM        = 6008,
        BC_COIN_UNCLASSIFIED_EVENT      = 6009,

        /// <summary>
        /// The note-acceptor list follows the coin-acceptor list but adds misread, returned and
        /// stacker codes, so the two blocks differ in length: 12 against 10.
        /// </summary>
        BC_NOTE_UNIT_REPORTED_FAULT     = 6010,
        BC_NOTE_UNIT_TIMEOUT            = 6011,
        BC_NOTE_SELF_TEST_REFUSED       = 6012,
        BC_NOTE_REJECT_NOTE             = 6013,
        BC_NOTE_INHIBITED_NOTE          = 6014,
        BC_NOTE_NOTE_MISREAD            = 6015,
        BC_NOTE_FRAUD_ATTEMPT           = 6016,
        BC_NOTE_ACCEPTOR_JAM            = 6017,
        BC_NOTE_NOTE_RETURNED           = 6018,
        BC_NOTE_STACKER_PROBLEM         = 6019,
        BC_NOTE_INTERNAL_ERROR          = 6020,
        BC_NOTE_UNCLASSIFIED_EVENT      = 6021, 
  
        BC_COIN_DISPENSER_REPORTED_FAULT        = 6022,
        BC_COIN_DISPENSER_TIMEOUT               = 6023,
        BC_COIN_DISPENSER_SELF_TEST_REFUSED     = 6024,
        BC_COIN_DISPENSER_FRAUD_ATTEMPT         = 6025,
        BC_COIN_DISPENSER_UPDATE                = 6026,

        BC_OVERFLOW                             = 6027,
        /// <summary>
        /// With no explicit value this member takes BC_OVERFLOW plus one, which is 6028. Changing
        /// BC_OVERFLOW, or inserting a member between the two, changes this code too.
        /// </summary>
        BC_PAYOUT_FAILED,


        // Auto Mapping
        AM_CLEANING_STARTED        = 7000,
        /// <summary>
        /// Auto-mapping codes run without gaps from 7000 to 7003.
        /// </summary>
        AM_CLEANING_COMPLETE       = 7001,
        AM_OUT_OF_SERVICE          = 7002,
        AM_IN_SERVICE              = 7003,
 
        // Cup Machine
        CM_UNRESPONSIVE = 8000,

        // CCTalk Errors
        CDE_PAYMENT_MEDIA_ERROR_ONCE                        = 9000,
        /// <summary>
        /// CCTalk codes step by 16 rather than 1: the nth member counting from 0 is 9000 + 16n, so
        /// the thirteenth, with n = 12, is 9192.
        /// </summary>
        CDE_INVALID_PAYMENT_MEDIA_ONCE                      = 9016,
        CDE_TAMPER_ERROR_ONCE                               = 9032,
        CDE_MANUFACTURER_DEFINED_ERROR_ONCE                 = 9048,
        CDE_COMMUNICATIONS_ERROR_UP                         = 9064,
        CDE_READER_REQUIRES_SERVICE_UP                      = 9080,
        CDE_UNASSIGNED_UP                                   = 9096,
        CDE_MANUFACTURER_DEFINED_ERROR_UP                   = 9112,
        CDE_READER_FAILURE_DOWN                             = 9128,
        CDE_COMMUNICATIONS_ERROR_DOWN                       = 9144,
        CDE_PAYMENT_MEDIA_JAMMED_DOWN                       = 9160,
        CDE_MANUFACTURER_DEFINED_ERROR                      = 9176,
        CDE_REFUND_ERROR_INTERNAL_CREDIT_LOST               = 9192,
    }

    public enum VMSTenderType
    {
        /// <summary>
        /// Tender codes start at 1, so default(VMSTenderType), which is 0, names no tender.
        /// </summary>
        CASH = 1,
        CREDIT_CARD = 2,
        DEBIT_CARD = 3,
    }

    /// <summary>
    /// With no access modifier this enum is internal. SECOND_SPIN is 0 and is therefore the default
    /// value, and NONE takes 1 implicitly.
    /// </summary>
    enum VendFailActionEnums
    {
        SECOND_SPIN = 0,
        NONE,
    }
}

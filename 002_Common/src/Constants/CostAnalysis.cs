namespace Common.Constants;

public static class CostAnalysis
{
    /// <summary>
    /// Estimated cost per device-month for planning purposes
    /// </summary>
    public const decimal ESTIMATED_COST_PER_DEVICE_MONTH = 0.018M; // $0.018/device/month

    /// <summary>
    /// Calculate cost for heartbeat operations (WRITE)
    /// </summary>
    /// <param name="monthlyOperations">Number of heartbeat write operations per month</param>
    /// <param name="pricePerKOps">Price per 1,000 write operations (default: $0.0004)</param>
    /// <returns>Monthly cost in USD</returns>
    public static decimal CalculateHeartbeatCost(int monthlyOperations, decimal pricePerKOps = 0.0004M)
    {
        return (monthlyOperations / 1000M) * pricePerKOps;
    }

    /// <summary>
    /// Calculate cost for license validation operations (READ)
    /// </summary>
    /// <param name="monthlyOperations">Number of license validation operations per month</param>
    /// <param name="pricePerKOps">Price per 1,000 read operations (default: $0.0004)</param>
    /// <returns>Monthly cost in USD</returns>
    public static decimal CalculateLicenseValidationCost(int monthlyOperations, decimal pricePerKOps = 0.0004M)
    {
        return (monthlyOperations / 1000M) * pricePerKOps;
    }

    /// <summary>
    /// Calculate cost for performance data writes (WRITE)
    /// </summary>
    /// <param name="monthlyWrites">Number of performance write operations per month</param>
    /// <param name="pricePerKOps">Price per 1,000 write operations (default: $0.0004)</param>
    /// <returns>Monthly cost in USD</returns>
    public static decimal CalculatePerformanceWriteCost(int monthlyWrites, decimal pricePerKOps = 0.0004M)
    {
        return (monthlyWrites / 1000M) * pricePerKOps;
    }

    /// <summary>
    /// Calculate storage cost
    /// </summary>
    /// <param name="gbUsed">Storage used in GB</param>
    /// <param name="pricePerGb">Price per GB per month (default: $0.045)</param>
    /// <returns>Monthly cost in USD</returns>
    public static decimal CalculateStorageCost(decimal gbUsed, decimal pricePerGb = 0.045M)
    {
        return gbUsed * pricePerGb;
    }

    /// <summary>
    /// Get the variable cost per device with scale discounts applied
    /// </summary>
    /// <param name="deviceCount">Total number of devices</param>
    /// <param name="baseCostPerDevice">Base cost per device per month</param>
    /// <returns>Recommended cost per device based on scale</returns>
    public static decimal GetVariableCostPerDevice(int deviceCount, decimal baseCostPerDevice = ESTIMATED_COST_PER_DEVICE_MONTH)
    {
        // At scale, costs should decrease due to reserved capacity and efficiency
        if (deviceCount >= 100000)
        {
            return baseCostPerDevice * 0.85M; // 15% discount at scale
        }
        else if (deviceCount >= 10000)
        {
            return baseCostPerDevice * 0.90M; // 10% discount for mid-scale
        }
        else
        {
            return baseCostPerDevice; // Base rate for smaller scale
        }
    }

    /// <summary>
    /// Calculate break-even device count for profitability
    /// </summary>
    /// <param name="monthlyRevenuePerDevice">Revenue per device per month</param>
    /// <param name="fixedMonthlyCosts">Fixed monthly costs (management, ops, etc.)</param>
    /// <param name="variableCostPerDevice">Variable cost per device</param>
    /// <returns>Break-even device count</returns>
    public static decimal GetBreakEvenDeviceCount(decimal monthlyRevenuePerDevice, decimal fixedMonthlyCosts, decimal variableCostPerDevice = ESTIMATED_COST_PER_DEVICE_MONTH)
    {
        if (monthlyRevenuePerDevice <= variableCostPerDevice)
            return decimal.MaxValue; // Never profitable
        
        return fixedMonthlyCosts / (monthlyRevenuePerDevice - variableCostPerDevice);
    }
}

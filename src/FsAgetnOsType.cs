/*
 * Guest operating system identifiers, grouped by number: Windows editions take 0 through 29,
 * 32-bit CentOS and Ubuntu take the 100s, their 64-bit builds the 200s, Red Hat the 300s, the
 * KYLYN entries the 400s, and 500 is the generic value.
 */
namespace HyperVBackup
{
    enum FsAgetnOsType
    {
        /// <summary>
        /// OTHER_OS is 0, so a field of this type that was never set reads as OTHER_OS.
        /// </summary>
        OTHER_OS = 0,
        WINXP_X32 = 1,
        WINXP_X64 = 2,
        WIN_SERVER_03_X32 = 3,
        WIN_SERVER_03_X64 = 4,
        WIN_SERVER_03_X32_R2 = 5,
        WIN_SERVER_03_X64_R2 = 6,
        WIN7_X32 = 7,
        WIN7_X64 = 8,
        WIN_SERVER_08_X32 = 9,
        WIN_SERVER_08_X64 = 10,
        WIN_SERVER_08_X32_R2 = 11,
        WIN_SERVER_08_X64_R2 = 12,
        WIN8_X32 = 13,
        WIN8_X64 = 14,
        WIN8_1_X32 = 15,
        WIN8_1_X64 = 16,
        WIN_SERVER_12_X32 = 17,
        WIN_SERVER_12_X64 = 18,
        WIN_SERVER_12_X32_R2 = 19,
        WIN_SERVER_12_X64_R2 = 20,
        WIN10_X32 = 21,
        WIN10_X64 = 22,
        WIN_SERVER_16_X32 = 23,
        WIN_SERVER_16_X64 = 24,
        WIN_SERVER_19_X32 = 25,
        WIN_SERVER_19_X64 = 26,
        WIN_2000 = 27,
        WIN_VISTIA_X32 = 28,
        WIN_VISITA_X64 = 29,

        LINUX_CENTOS_6_0_32 = 100,
        LINUX_CENTOS_7_0_32 = 110,
        LINUX_CENTOS_5_0_32 = 120,
        LINUX_UBUNTU_12_04_32 = 150,
        LINUX_UBUNTU_14_04_32 = 151,
        LINUX_UBUNTU_14_10_32 = 152,
        LINUX_UBUNTU_16_04_32 = 153,
        LINUX_UBUNTU_16_10_32 = 154,

        /// <summary>
        /// Each 64-bit CentOS or Ubuntu value is its 32-bit counterpart plus 100; for example
        /// LINUX_UBUNTU_16_04_32 is 153 and LINUX_UBUNTU_16_04_64 is 253.
        /// </summary>
        LINUX_CENTOS_6_0_64 = 200,
        LINUX_CENTOS_7_0_64 = 210,
        LINUX_CENTOS_5_0_64 = 220,
        LINUX_UBUNTU_12_04_64 = 250,
        LINUX_UBUNTU_14_04_64 = 251,
        LINUX_UBUNTU_14_10_64 = 252,
        LINUX_UBUNTU_16_04_64 = 253,
        LINUX_UBUNTU_16_10_64 = 254,

        /// <summary>
        /// Red Hat does not follow the plus-100 pattern: 64-bit versions use 300 to 320 and 32-bit
        /// ones 330 to 350.
        /// </summary>
        LINUX_REDHAT_6_0_64 = 300,
        LINUX_REDHAT_7_0_64 = 310,
        LINUX_REDHAT_5_0_64 = 320,
        LINUX_REDHAT_5_0_32 = 330,
        LINUX_REDHAT_6_0_32 = 340,
        LINUX_REDHAT_7_0_32 = 350,

        LINUX_KYLYN_4_0_164 = 400,
        LINUX_KYLYN_4_0_64 = 410,


        LINUX_GENERIC = 500 /*redhat-like linux*/,
    }
}

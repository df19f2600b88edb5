/*
 * Stand-in for fpm.dll, the payment-system host library that src/MagnaCarta/Fpm.cs calls. The host
 * writes its own card data and updates its database; it is not rebuilt. This plain stand-in lays
 * the given record into a card section, answers WriteCard for PC/SC reader names, and checks and
 * counts the extended records that UpdateInfo stores. Built to libfpm.so, which Mono loads for
 * "fpm.dll".
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* The records as src/MagnaCarta/Fpm.cs lays them out: one byte per char, natural alignment. */
typedef struct
{
    char usergroup[80];
    char costAccount[80];
    uint32_t cardNumber;
    char validStart[15];
    char validEnd[15];
    uint16_t pinCode;
    uint32_t balance;
    char personIdCode[10];
    char name[80];
    char surname[80];
    char address[80];
    char phone[15];
} MM_DATA;

typedef struct
{
    uint8_t version;
    uint8_t idType;
    char idValue[25];
    uint32_t cardNumber;
    char usergroup[80];
    char costAccount[80];
    char validStart[15];
    char validEnd[15];
    uint16_t pinCode;
    uint32_t balance;
    char personIdCode[10];
    char name[80];
    char surname[80];
    char address[80];
    char phone[15];
    char externalCardNumber[20];
    char cardExtra1[25];
    char cardholderExtra1[25];
    char cardholderExtra2[25];
    char cardholderExtra3[25];
    char phone2[15];
    char postcode[7];
    char city[20];
    char country[20];
    char gender[1];
    char middle[15];
    uint32_t eof;
} MM_DATA_EXT;

enum
{
    NoError = 0x0000,
    DataExtVersionError = 0x000a,
    DataExtEofNotFound = 0x000e
};

#define SUPPORTED_VERSION 0
#define EOF_MARKER 0x4F5F6F7Fu

static char *copy_text(const char *text)
{
    char *result = malloc(strlen(text) + 1);
    strcpy(result, text);
    return result;
}

static void put(uint8_t *buffer, uint16_t size, uint16_t *offset, const void *field, uint16_t length)
{
    uint16_t count = *offset >= size ? 0 : (uint16_t)(size - *offset < length ? size - *offset : length);
    memcpy(buffer + *offset, field, count);
    *offset = (uint16_t)(*offset + count);
}

static void put_number(uint8_t *buffer, uint16_t size, uint16_t *offset, uint32_t value, int length)
{
    uint8_t bytes[4];
    for (int i = 0; i < length; i++)
    {
        bytes[i] = (uint8_t)(value >> (8 * (length - 1 - i)));
    }
    put(buffer, size, offset, bytes, (uint16_t)length);
}

/*
 * The card section: card number (4 bytes), PIN (2) and balance (4), most significant byte first,
 * then the text fields in record order. What does not fit the buffer is left out; *size becomes
 * the number of bytes written and the rest of the buffer is zero.
 */
static void lay_section(const MM_DATA *data, uint8_t *buffer, uint16_t *size)
{
    uint16_t offset = 0;
    memset(buffer, 0, *size);
    put_number(buffer, *size, &offset, data->cardNumber, 4);
    put_number(buffer, *size, &offset, data->pinCode, 2);
    put_number(buffer, *size, &offset, data->balance, 4);
    put(buffer, *size, &offset, data->usergroup, sizeof data->usergroup);
    put(buffer, *size, &offset, data->costAccount, sizeof data->costAccount);
    put(buffer, *size, &offset, data->validStart, sizeof data->validStart);
    put(buffer, *size, &offset, data->validEnd, sizeof data->validEnd);
    put(buffer, *size, &offset, data->personIdCode, sizeof data->personIdCode);
    put(buffer, *size, &offset, data->name, sizeof data->name);
    put(buffer, *size, &offset, data->surname, sizeof data->surname);
    put(buffer, *size, &offset, data->address, sizeof data->address);
    put(buffer, *size, &offset, data->phone, sizeof data->phone);
    *size = offset;
}

int CreateSection(const MM_DATA *data, uint8_t *buffer, uint16_t *bufferSize)
{
    lay_section(data, buffer, bufferSize);
    return 0;
}

char *CreateSection2(const MM_DATA *data, uint8_t *buffer, uint16_t *bufferSize)
{
    lay_section(data, buffer, bufferSize);
    return NULL;
}

/* NULL (success) for a PC/SC reader name, "PCSC/" and a name; an error text otherwise. */
char *WriteCard(const MM_DATA *data, const char *cardReaderName)
{
    (void)data;
    if (strncmp(cardReaderName, "PCSC/", 5) == 0 && cardReaderName[5] != '\0')
    {
        return NULL;
    }
    return copy_text("No card reader found for the given name.");
}

/* The host's database, as far as a caller can see it: the number of card records stored. */
static int stored_records;

int StoredRecordCount(void)
{
    return stored_records;
}

char *UpdateInfo(const MM_DATA_EXT *extendedData, uint16_t *resultCode)
{
    if (extendedData->version != SUPPORTED_VERSION)
    {
        *resultCode = DataExtVersionError;
        return copy_text("Unsupported record version.");
    }
    if (extendedData->eof != EOF_MARKER)
    {
        *resultCode = DataExtEofNotFound;
        return copy_text("Record end marker not found.");
    }
    stored_records++;
    *resultCode = NoError;
    return NULL;
}
